namespace DraneRia.Utils
{
    /// <summary>
    /// Определяет метод хэширования.
    /// </summary>
    public enum OtpHashMode
    {
        /// <summary>
        /// Sha1 is zero, so an unset mode means SHA-1.
        /// </summary>
        Sha1,
        Sha256,
        Sha512
    }
}
