using System;

namespace DraneRia.Utils
{
    /// <summary>
    /// These are a set of hints that you may pass to Writers to specify their behavior.
    /// </summary>
    public enum EncodeHintType
    {
        /// <summary>
        /// Specifies what character encoding to use where applicable (type {@link String})
        /// </summary>
        CHARACTER_SET,

        /// <summary>
        /// Обратный аргумент формата.
        /// </summary>
        DISABLE_ECI,

        /// <summary>
        /// Specifies the exact version of QR code to be encoded. (type {@link Integer})
        /// </summary>
        QR_VERSION,

        /// <summary>
        /// Gs1 заменяется на AI_DATA
        /// </summary>
        GS1_FORMAT,

        /// <summary>
        /// QR маска паттерна
        /// </summary>
        QR_MASK_PATTERN,

        /// <summary>
        /// QR Коды компактных размеров
        /// </summary>
        QR_COMPACT,
    }
}
