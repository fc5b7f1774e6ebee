using System;

namespace DraneRia.Images
{
    /// <summary>
    /// Format of Ultrasound Region Spatial Parameters Type.
    /// Типы региона измерения (данных)
    /// взят из спецификации DICOM
    /// </summary>
    public enum RegionSpatialFormat
    {
        /// <summary>
        /// Explicit values fix each member's number regardless of declaration order.
        /// </summary>
        None = 0,
        Format2D = 1,
        MMode = 2,
        Spectral = 3,
        WaveForm = 4,
        Graphic = 5
    }
}
