namespace DraneRia.Images
{
    /// <summary>
    /// Группа измерений и выделений для инструментов просмотра
    /// </summary>
    public enum ToolType
    { 
        /// <summary>
        /// Measurement is zero, so an unset ToolType reads as Measurement.
        /// </summary>
        Measurement,
        Annotations
    }
}
