namespace DraneRia.Images
{
    /// <summary>
    /// Types of graphs.
    /// Согласно DICOM EN KOD для типа рисунка.
    /// Может не совпадать со строковым типом DICOM.Нужен для дальнейшей идентификации или отрисовки.
    /// </summary>

    public enum DicomGraphType
    {
        /// <summary>
        /// Implicit values: POINT is 0 through ELLIPSE at 4; order matters.
        /// </summary>
        POINT, POLYLINE, INTERPOLATED, CIRCLE, ELLIPSE
    }
}
