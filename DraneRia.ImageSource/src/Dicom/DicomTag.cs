namespace DraneRia.Images
{
    /// <summary>
    /// Класс, представляющий тэг DICOM.
    /// </summary>
    public class DicomTag
    {
        /// <summary>
        /// Код тэга DICOM.
        /// </summary>
        public uint Tag;

        /// <summary>
        /// Значение тэга DICOM.
        /// </summary>
        public string Value;
    }
}
