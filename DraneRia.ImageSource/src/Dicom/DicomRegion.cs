using DCMTK.NET;
using System.Drawing;

namespace DraneRia.Images
{
    /// <summary>
    /// Image region data in DICOM file
    /// </summary>
    public class DicomRegion
    {
        /// <summary>
        /// Region bounds
        /// </summary>
        public Rectangle Rect { get; private set; }

        /// <summary>
        /// Measurement availability flag
        /// </summary>
        public bool CanMeasure { get; private set; }

        /// <summary>
        /// Physical delta on X axis
        /// </summary>
        public double DeltaX { get; private set; }

        /// <summary>
        /// Physical delta on Y axis
        /// </summary>
        public double DeltaY { get; private set; }

        /// <summary>
        /// Measurement unit
        /// </summary>
        public string Measurement { get; private set; }

        /// <summary>
        /// Region location minimum X0
        /// </summary>
        public double LocMinX0 { get; private set; }

        /// <summary>
        /// Region location minimum Y0
        /// </summary>
        public double LocMinY0 { get; private set; }

        /// <summary>
        /// Reference pixel X0
        /// </summary>
        public double RefPixelX0 { get; private set; }

        /// <summary>
        /// Reference pixel Y0
        /// </summary>
        public double RefPixelY0 { get; private set; }

        /// <summary>
        /// Spatial format of the region
        /// </summary>
        public RegionSpatialFormat SpatialFormat { get; private set; }

        /// <summary>
        /// Data type of the region
        /// </summary>
        public RegionDataType DataType { get; private set; }

        /// <summary>
        /// Units on X axis
        /// </summary>
        public string UnitsX { get; private set; }

        /// <summary>
        /// Units on Y axis
        /// </summary>
        public string UnitsY { get; private set; }

        /// <summary>
        /// All values are fixed here, since the setters are private. Units and measurement default
        /// to "mm", and both enums default to None when not given.
        /// </summary>
        internal DicomRegion(Rectangle rect, double locX0, double locY0, double refX0, double refY0, bool canMeasure, double deltaX, double deltaY, string unitsX = "mm", string unitsY = "mm", string measurement = "mm", RegionSpatialFormat spatialFormat = RegionSpatialFormat.None, RegionDataType dataType = RegionDataType.None)
        {
            this.Rect = rect;
            this.CanMeasure = canMeasure;
            this.LocMinX0 = locX0;
            this.LocMinY0 = locY0;
            this.RefPixelX0 = refX0;
            this.RefPixelY0 = refY0;
            // DeltaX and DeltaY are stored as given. Nothing here rejects zero or checks them
            // against CanMeasure.
            this.DeltaX = deltaX;
            this.DeltaY = deltaY;
            this.UnitsX = unitsX;
            this.UnitsY = unitsY;
            this.Measurement = measurement;
            this.SpatialFormat = spatialFormat;
            this.DataType = dataType;
        }

        /// <summary>
        /// Measurement unit names
        /// </summary>
        public static readonly string[] MeasureUnits = new string[] { "px", "%", "dB", "cm", "s", "Hz", "dB/s", "cm/s", "cm2", "cm2/s", "cm3", "cm3/s", "deg" };
    }
}
