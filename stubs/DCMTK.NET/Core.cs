// Stand-in for DCMTK.NET, the .NET wrapper of the DICOM toolkit DCMTK, which can't be had here.
// Only the members the product calls, written from its callers: status values, enums, UIDs.
using System;
using System.Globalization;
using System.Threading;

namespace DCMTK.NET
{
    /// <summary>Result of a toolkit call: good or bad, with a code and a text (DCMTK's OFCondition).</summary>
    public class OFCondition
    {
        private readonly int _code;
        private readonly string _text;
        private readonly bool _good;

        public OFCondition(int code, string text, bool good)
        {
            _code = code;
            _text = text;
            _good = good;
        }

        public bool good() { return _good; }
        public bool bad() { return !_good; }
        public string text() { return _text; }
        public int code() { return _code; }
        public override string ToString() { return _text; }

        // Codes as the toolkit numbers them (dcerror).
        public static readonly OFCondition EC_Normal = new OFCondition(0, "Normal", true);
        public static readonly OFCondition EC_InvalidTag = new OFCondition(1, "Invalid tag", false);
        public static readonly OFCondition EC_TagNotFound = new OFCondition(2, "Tag not found", false);
        public static readonly OFCondition EC_InvalidVR = new OFCondition(3, "Invalid VR", false);
        public static readonly OFCondition EC_InvalidStream = new OFCondition(4, "Invalid stream", false);
        public static readonly OFCondition EC_EndOfStream = new OFCondition(5, "End of stream", false);
        public static readonly OFCondition EC_CorruptedData = new OFCondition(6, "Corrupted data", false);
        public static readonly OFCondition EC_IllegalCall = new OFCondition(7, "Illegal call, perhaps wrong parameters", false);
        public static readonly OFCondition EC_DoubledTag = new OFCondition(9, "Doubled tag", false);
        public static readonly OFCondition EC_StreamNotifyClient = new OFCondition(10, "I/O suspension or premature end of data", false);
        public static readonly OFCondition EC_RepresentationNotFound = new OFCondition(13, "Pixel representation not found", false);
        public static readonly OFCondition EC_CannotChangeRepresentation = new OFCondition(14, "Cannot change pixel representation", false);
        public static readonly OFCondition EC_UnsupportedEncoding = new OFCondition(15, "Unsupported transfer syntax", false);
        public static readonly OFCondition EC_IllegalParameter = new OFCondition(7, "Illegal parameter", false);
        public static readonly OFCondition EC_InvalidValue = new OFCondition(23, "Invalid value", false);
        public static readonly OFCondition EC_TooManyBytesRequested = new OFCondition(24, "Too many bytes requested", false);
        public static readonly OFCondition EC_ValueRepresentationViolated = new OFCondition(30, "Value Representation violated", false);
        public static readonly OFCondition EC_ValueMultiplicityViolated = new OFCondition(31, "Value Multiplicity violated", false);
        public static readonly OFCondition EC_MaximumLengthViolated = new OFCondition(32, "Maximum length violated", false);

        internal static OFCondition Error(int code, string text)
        {
            return new OFCondition(code, text, false);
        }
    }

    public enum E_TransferSyntax
    {
        EXS_Unknown = -1,
        EXS_LittleEndianImplicit = 0,
        EXS_BigEndianImplicit = 1,
        EXS_LittleEndianExplicit = 2,
        EXS_BigEndianExplicit = 3,
        EXS_JPEGProcess1 = 4,
        EXS_JPEGProcess2_4 = 5,
        EXS_JPEGProcess14SV1 = 26,
        EXS_JPEGProcess14 = 25,
        EXS_RLELossless = 28,
        EXS_DeflatedLittleEndianExplicit = 29,
        EXS_JPEGLSLossless = 30,
        EXS_JPEGLSLossy = 31,
        EXS_JPEG2000LosslessOnly = 33,
        EXS_JPEG2000 = 34,
        EXS_MPEG2MainProfileAtMainLevel = 35,
        EXS_Encapsulated = 100
    }

    public enum E_EncodingType
    {
        EET_ExplicitLength = 0,
        EET_UndefinedLength = 1
    }

    public enum E_GrpLenEncoding
    {
        EGL_noChange = 0,
        EGL_withoutGL = 1,
        EGL_withGL = 2,
        EGL_recalcGL = 3
    }

    public enum E_PaddingEncoding
    {
        EPD_noChange = 0,
        EPD_withoutPadding = 1,
        EPD_withPadding = 2
    }

    public enum E_FileWriteMode
    {
        EWM_fileformat = 0,
        EWM_dataset = 1,
        EWM_createNewMeta = 2,
        EWM_updateMeta = 3
    }

    public enum EI_Status
    {
        EIS_Normal = 0,
        EIS_NoDataDictionary = 1,
        EIS_InvalidDocument = 2,
        EIS_MissingAttribute = 3,
        EIS_InvalidValue = 4,
        EIS_NotSupportedValue = 5,
        EIS_MemoryFailure = 6,
        EIS_InvalidImage = 7,
        EIS_OtherError = 8
    }

    public enum EL_BitsPerTableEntry
    {
        ELM_UseValue = 0,
        ELM_IgnoreValue = 1,
        ELM_CheckValue = 2
    }

    /// <summary>Flags of the DicomImage constructor (the toolkit's CIF_* constants).</summary>
    public static class _const
    {
        public const uint CIF_UsePartialAccessToPixelData = 0x0000080;
    }

    /// <summary>UID generation (dcmGenerateUniqueIdentifier).</summary>
    public static class UID
    {
        /// <summary>The toolkit's own UID root, used when no prefix is given.</summary>
        public const string SITE_INSTANCE_UID_ROOT = "1.2.276.0.7230010.3.1.4";
        public const string ImplementationClassUID = "1.2.276.0.7230010.3.0.3.6.4";
        public const string ImplementationVersionName = "OFFIS_DCMTK_364";

        private static int _counter;

        /// <summary>A new UID: prefix (or the root), host, process, time and a counter, at most 64 characters.</summary>
        public static string dcmGenerateUniqueIdentifier(string prefix = null)
        {
            if (string.IsNullOrEmpty(prefix))
                prefix = SITE_INSTANCE_UID_ROOT;
            int count = Interlocked.Increment(ref _counter);
            uint host = (uint)Environment.MachineName.GetHashCode();
            int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
            long ticks = DateTime.UtcNow.Ticks / 10000;
            string uid = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}.{4}", prefix, host, pid, ticks, count);
            if (uid.Length > 64)
                uid = uid.Substring(0, 64).TrimEnd('.');
            return uid;
        }
    }

    /// <summary>Codec registration. This stand-in has no codecs for compressed transfer syntaxes.</summary>
    public static class Utility
    {
        /// <summary>
        /// Empty here, so no decoder is registered and compressed pixel data keep giving
        /// EIS_NotSupportedValue in DicomImage. The toolkit's decoder registration
        /// (DJDecoderRegistration and its kin) lets DicomImage render JPEG and other compressed
        /// frames.
        /// </summary>
        public static void DecodersRegister() { }
    }
}
