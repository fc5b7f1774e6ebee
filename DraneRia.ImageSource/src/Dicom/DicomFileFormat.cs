/*
 * Recognises DICOM files by a four-byte "DICM" marker at byte offset 128 and extracts a fixed set
 * of header values into a DicomFileInfo. GetDicomInfo runs the marker check first, then
 * ReadTagValues loads the file through DCMTK.NET and returns, in request order, the string values
 * of the requested tags that are present. Each value is routed by its tag: identifiers and the
 * modality are copied as text, counts are parsed as integers, and date and time tags are parsed
 * with caller-supplied formats and merged in pairs into DateTime values. Date or time tags are
 * ignored whenever the matching format array is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DraneRia.Images
{
    /// <summary>
    /// DICOM file information
    /// </summary>
    public partial class DicomFileInfo
    {
        /// <summary>
        /// Presentation flag
        /// </summary>
        public bool IsPresentation;

        /// <summary>
        /// Series instance UID
        /// </summary>
        public string SeriesInstanceUid;

        /// <summary>
        /// Series number
        /// </summary>
        public long SeriesNumber;

        /// <summary>
        /// Series date/time
        /// </summary>
        public DateTime? SeriesDate;

        /// <summary>
        /// Study instance UID
        /// </summary>
        public string StudyInstanceUid;

        /// <summary>
        /// Modality
        /// </summary>
        public string Modality;

        /// <summary>
        /// Instance number
        /// </summary>
        public long InstanceNumber;

        /// <summary>
        /// Number of frames
        /// </summary>
        public int NumberOfFrames;

        /// <summary>
        /// Acquisition date/time
        /// </summary>
        public DateTime? AcquisitionDate;

        /// <summary>
        /// Constructor
        /// </summary>
        public DicomFileInfo()
        {
            // Start with empty strings so callers get non-null text for identifiers whose tags are
            // absent or empty in the file.
            this.SeriesInstanceUid = string.Empty;
            this.StudyInstanceUid = string.Empty;
            this.Modality = string.Empty;
        }
    }

    /// <summary>
    /// DICOM file format helper class
    /// </summary>
    public static partial class DicomFileFormat
    {
        /// <summary>
        /// "DICM" pattern
        /// </summary>
        public const string DicomPatternString = "DICM";

        /// <summary>
        /// "DICM" byte offset
        /// </summary>
        public const long DicomPatternOffset = 128;
        
        /// <summary>
        /// Validates the specified file is in DICOM file format
        /// </summary>
        /// <param name="fileName">file name</param>
        /// <returns>true if a specified file is in DICOM format, false - otherwise</returns>
        public static bool IsDicomFileFormat(string fileName)
        {
            byte[] data = new byte[DicomPatternString.Length];

            // Any failure to open, seek or read, including a missing or locked file, makes the
            // check return false instead of throwing.
            try
            {
                using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    stream.Seek(DicomPatternOffset, SeekOrigin.Begin);
                    // A file shorter than 132 bytes gives a short read; the unfilled bytes stay
                    // zero, so the decoded text cannot equal the marker.
                    stream.Read(data, 0, data.Length);
                }
            }
            catch (Exception)
            {
                return false;
            }

            // The four bytes are decoded with Encoding.Default and compared ordinally, so case
            // matters.
            return DicomPatternString.Equals(Encoding.Default.GetString(data));
        }

        /// <summary>
        /// Reads list of DICOM tag values
        /// </summary>
        /// <param name="fileName">file name</param>
        /// <param name="tags">array of DICOM tags</param>
        /// <returns>list of read tag values</returns>
        private static List<DicomTag> ReadTagValues(string fileName, uint[] tags)
        {
            // Returns null when DCMTK cannot load the file, an empty list when the dataset is
            // empty, and otherwise one entry for each tag whose string lookup succeeds; missing
            // tags are omitted, so the list can be shorter than the input but keeps its order.
            using (DCMTK.NET.DcmFileFormat file = new DCMTK.NET.DcmFileFormat())
            {
                if (file.loadFile(fileName).good())
                {
                    List<DicomTag> result = new List<DicomTag>(tags.Length);

                    using (DCMTK.NET.DcmDataset dataset = file.getDataset())
                    {
                        if (!dataset.isEmpty())
                        {
                            foreach (uint tag in tags)
                            {
                                string strValue = String.Empty;

                                // The packed uint is handed to DcmTagKey as built by the caller,
                                // group in the upper 16 bits and element in the lower 16.
                                if (dataset.findAndGetString(new DCMTK.NET.DcmTagKey(tag), ref strValue).good())
                                {
                                    result.Add(new DicomTag() { Tag = tag, Value = strValue });
                                }
                            }
                        }
                    }

                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// A fixed culture makes date and time parsing independent of the machine's current culture
        /// settings.
        /// </summary>
        private static CultureInfo culture = new CultureInfo("en-US");

        /// <summary>
        /// Gets the information from the specified DICOM file
        /// </summary>
        /// <param name="fileName">file name</param>
        /// <param name="dateFormats">array of parsed date string formats</param>
        /// <param name="timeFormats">array of parsed time string formats</param>
        /// <returns>DICOM file information</returns>
        public static DicomFileInfo GetDicomInfo(string fileName, string[] dateFormats = null, string[] timeFormats = null)
        {
            // A file without the marker returns null without DCMTK being asked to load it.
            if (!DicomFileFormat.IsDicomFileFormat(fileName))
            {
                return null;
            }

            // Each key packs group and element into one uint, for example 0x0008 << 16 | 0x0060 is
            // 0x00080060; the case labels below use the same expressions.
            List<DicomTag> tags = DicomFileFormat.ReadTagValues(fileName, new uint[]
            {
                0x0008 << 16 | 0x0016,
                0x0008 << 16 | 0x0020,
                0x0008 << 16 | 0x0021,
                0x0008 << 16 | 0x0022,
                0x0008 << 16 | 0x0023,
                0x0008 << 16 | 0x0030,
                0x0008 << 16 | 0x0031,
                0x0008 << 16 | 0x0032,
                0x0008 << 16 | 0x0033,
                0x0008 << 16 | 0x0060,
                0x0028 << 16 | 0x0008,
                0x0020 << 16 | 0x000d,
                0x0020 << 16 | 0x000e,
                0x0020 << 16 | 0x0011,
                0x0020 << 16 | 0x0013
            });

            // Null only when DCMTK could not load the file; a loaded file with none of these tags
            // still yields a default DicomFileInfo.
            if (tags == null)
            {
                return null;
            }
            
            DicomFileInfo result = new DicomFileInfo();

            // Two date/time pairs that are not stored in the result and only serve as the
            // AcquisitionDate fallback after the loop.
            DateTime? dt = null;
            DateTime? tm = null;

            foreach (DicomTag tag in tags)
            {
                // Empty values are skipped, leaving earlier values or constructor defaults in
                // place.
                if (String.IsNullOrEmpty(tag.Value))
                {
                    continue;
                }

                switch (tag.Tag)
                {
                    case 0x0008 << 16 | 0x0020:
                    case 0x0008 << 16 | 0x0021:
                    case 0x0008 << 16 | 0x0022:
                    case 0x0008 << 16 | 0x0023:
                        DateTime tempDt;
                        // A parsed date keeps any time of day already accumulated for the same
                        // target, so the pair combines whichever tag arrives first: a time of
                        // 10:15 first gives MinValue plus 10:15, and a later date D then gives D
                        // at 10:15.
                        if (dateFormats != null && DateTime.TryParseExact(tag.Value, dateFormats, culture, DateTimeStyles.None, out tempDt))
                        {
                            if (tag.Tag == (0x0008 << 16 | 0x0022))
                            {
                                result.AcquisitionDate = result.AcquisitionDate.HasValue
                                    ? tempDt + result.AcquisitionDate.Value.TimeOfDay
                                    : tempDt;
                            }
                            else if (tag.Tag == (0x0008 << 16 | 0x0020))
                            {
                                dt = dt.HasValue
                                    ? tempDt + dt.Value.TimeOfDay
                                    : tempDt;
                            }
                            else if (tag.Tag == (0x0008 << 16 | 0x0023))
                            {
                                tm = tm.HasValue
                                    ? tempDt + tm.Value.TimeOfDay
                                    : tempDt;
                            }
                            else
                            {
                                result.SeriesDate = result.SeriesDate.HasValue
                                    ? tempDt + result.SeriesDate.Value.TimeOfDay
                                    : tempDt;
                            }
                        }
                        break;
                    case 0x0008 << 16 | 0x0030:
                    case 0x0008 << 16 | 0x0031:
                    case 0x0008 << 16 | 0x0032:
                    case 0x0008 << 16 | 0x0033:
                        string strVal = tag.Value;
                        int curLen = strVal.Length;
                        int dotIndex = strVal.LastIndexOf('.');

                        // Fractions are cut to three digits before parsing: "101530.123456" has
                        // length 13 and the dot at index 6, 13 - 6 = 7 > 4, so it becomes
                        // "101530.123".
                        if (dotIndex > 0 && curLen - dotIndex > 4)
                        {
                            strVal = strVal.Substring(0, dotIndex + 4);
                        }

                        TimeSpan tempTs;
                        // A time that matches none of the formats, or null timeFormats, leaves the
                        // target unchanged.
                        if (timeFormats != null && TimeSpan.TryParseExact(strVal, timeFormats, culture, out tempTs))
                        {
                            if (tag.Tag == (0x0008 << 16 | 0x0032))
                            {
                                // With no date yet, the time is added to DateTime.MinValue; a date
                                // parsed later replaces that date part and keeps this time of day.
                                result.AcquisitionDate = (result.AcquisitionDate ?? DateTime.MinValue) + tempTs;
                            }
                            else if (tag.Tag == (0x0008 << 16 | 0x0030))
                            {
                                dt = (dt ?? DateTime.MinValue) + tempTs;
                            }
                            else if (tag.Tag == (0x0008 << 16 | 0x0033))
                            {
                                tm = (tm ?? DateTime.MinValue) + tempTs;
                            }
                            else
                            {
                                result.SeriesDate = (result.SeriesDate ?? DateTime.MinValue) + tempTs;
                            }
                        }
                        break;
                    case 0x0008 << 16 | 0x0060:
                        result.Modality = tag.Value;
                        break;
                    case 0x0020 << 16 | 0x000d:
                        result.StudyInstanceUid = tag.Value;
                        break;
                    case 0x0020 << 16 | 0x000e:
                        result.SeriesInstanceUid = tag.Value;
                        break;
                    case 0x0020 << 16 | 0x0011:
                        // The TryParse result is discarded; an unparseable value sets the field to
                        // 0, as TryParse does on failure.
                        Int64.TryParse(tag.Value, out result.SeriesNumber);
                        break;
                    case 0x0020 << 16 | 0x0013:
                        Int64.TryParse(tag.Value, out result.InstanceNumber);
                        break;
                    case 0x0028 << 16 | 0x0008:
                        Int32.TryParse(tag.Value, out result.NumberOfFrames);
                        break;
                    case 0x0008 << 16 | 0x0016:
                        // The flag comes from PresentationSopClassUiDs checking the value's text.
                        result.IsPresentation = PresentationSopClassUiDs.IsPresentationStorage(tag.Value);
                        break;
                    default:
                        break;
                }
            }

            // When the file gives no acquisition date or time, the tm pair is used if set,
            // otherwise the dt pair, which may also be null.
            if (!result.AcquisitionDate.HasValue)
            {
                result.AcquisitionDate = tm.HasValue
                    ? new DateTime?(tm.Value)
                    : dt;
            }
            
            return result;
        }
    }
}
