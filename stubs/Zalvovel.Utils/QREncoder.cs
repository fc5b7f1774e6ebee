// Stand-in for the QR encoder of the maker's library Zalvovel.Utils (not to be had here): it hands the work on
// to ZXing.Net's QR code encoder.
namespace Zalvovel.Utils
{
    /// <summary>
    /// The error correction level of a QR code.
    /// </summary>
    public sealed class ErrorCorrectionLevel
    {
        /// <summary>
        /// Recovers about 7% of the code words.
        /// </summary>
        public static readonly ErrorCorrectionLevel L = new ErrorCorrectionLevel(ZXing.QrCode.Internal.ErrorCorrectionLevel.L);

        internal ZXing.QrCode.Internal.ErrorCorrectionLevel Level { get; private set; }

        private ErrorCorrectionLevel(ZXing.QrCode.Internal.ErrorCorrectionLevel level)
        {
            Level = level;
        }
    }

    public static class QREncoder
    {
        /// <summary>
        /// Encodes content as a QR code; its Matrix holds 1 for a dark module and 0 for a light one.
        /// </summary>
        public static ZXing.QrCode.Internal.QRCode encode(string content, ErrorCorrectionLevel ecLevel)
        {
            return ZXing.QrCode.Internal.Encoder.encode(content, ecLevel.Level);
        }
    }
}
