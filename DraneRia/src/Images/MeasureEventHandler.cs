namespace DraneRia.Images
{
    /// <summary>
    /// Метод получения измерения от элемента управления просмотра
    /// </summary>
    public delegate void MeasureEventHandler(int measureId, int index, double value, string measure);
}
