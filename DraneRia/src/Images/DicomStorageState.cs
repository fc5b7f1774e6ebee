namespace DraneRia.Images
{
    public enum DicomStorageState //серез для обработки загрузки из БАЗЫ
    {
        /// <summary>
        /// Created is zero, so an uninitialized state reads as Created.
        /// </summary>
        Created,
        Updated,
        Readed,
    }
}
