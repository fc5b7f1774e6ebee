namespace DraneRia.Images
{
    /// <summary>
    /// Тип DICOMа для дальнейщей обработки.
    /// </summary>
    public enum DicomType
    {
        /// <summary>
        /// No explicit values, so Image is the default zero value.
        /// </summary>
        Image, //обычное ДИКОМ изображение
        Presentation, //предствление для обычного ДИКОМ изображения
        StructureReport,  //Текст объекта структурного репорта
        EncapsulatedDocument
    }
}
