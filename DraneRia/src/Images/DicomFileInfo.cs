using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DCMTK.NET;
using DraneRia.Layout;
using DraneRia.Layout.Elements;

namespace DraneRia.Images
{
    /// <summary>
    /// The header of a study file as the viewer reads it (the rest of the class, with its seed
    /// fields, is 012's Dicom/DicomFileFormat.cs): kind of object, identity, geometry, windows and
    /// the values of the tags that overlays and hanging protocol formulas show.
    /// </summary>
    public partial class DicomFileInfo
    {
        public DicomType Type;
        public string SopInstanceUid;
        public string FrameOfReferenceUid;
        public string SeriesDescription;
        public string StudyDescription;
        public string ViewPosition;
        public string Laterality;
        public string ViewName;
        public string StageName;
        public string RescaleType;
        public int PixelBitsAllocated;
        public int SamplesPerPixel;
        public int Rows;
        public int Columns;
        public int FPS;
        /// <summary>
        /// PET/NM images: the window runs from 0 up to the width ("Max:" on the overlay).
        /// </summary>
        public bool IsClampedMode;
        /// <summary>
        /// MONOCHROME1: low values are shown white.
        /// </summary>
        public bool IsDefaultInvert;
        public WindowLevelItem[] WindowLevelList;
        public Dictionary<uint, object> UsedTagList;

        /// <summary>
        /// Tags the overlay reads by number rather than through OverlaySettings.UsedTags
        /// (exposure time and X-ray tube current).
        /// </summary>
        private static readonly uint[] FixedUsedTags = { 0x00181150u, 0x00181151u };

        public DicomFileInfo(DcmDataset dataset, DcmMetaInfo metaInfo) : this()
        {
            string sopClassUid = GetString(dataset, DicomTags.SopClassUid);
            IsPresentation = PresentationSopClassUiDs.IsPresentationStorage(sopClassUid);
            Type = IsPresentation ? DicomType.Presentation
                : sopClassUid != null && sopClassUid.StartsWith("1.2.840.10008.5.1.4.1.1.88.") ? DicomType.StructureReport
                : dataset.tagExistsWithValue(new DcmTagKey(DicomTags.EncapsulatedDocument)) ? DicomType.EncapsulatedDocument
                : DicomType.Image;

            SopInstanceUid = GetString(dataset, DicomTags.SopInstanceUid) ?? string.Empty;
            StudyInstanceUid = GetString(dataset, DicomTags.StudyInstanceUid) ?? string.Empty;
            SeriesInstanceUid = GetString(dataset, DicomTags.SeriesInstanceUid) ?? string.Empty;
            Modality = GetString(dataset, DicomTags.Modality) ?? string.Empty;
            FrameOfReferenceUid = GetString(dataset, DicomTags.FrameOfReferenceUid);
            SeriesDescription = GetString(dataset, DicomTags.SeriesDescription);
            StudyDescription = GetString(dataset, DicomTags.StudyDescription);
            ViewPosition = GetString(dataset, DicomTags.ViewPosition);
            Laterality = GetString(dataset, DicomTags.Laterality) ?? GetString(dataset, DicomTags.ImageLaterality);
            ViewName = GetString(dataset, DicomTags.ViewName);
            StageName = GetString(dataset, DicomTags.StageName);
            RescaleType = GetString(dataset, DicomTags.RescaleType);

            long.TryParse(GetString(dataset, DicomTags.SeriesNumber), out SeriesNumber);
            long.TryParse(GetString(dataset, DicomTags.InstanceNumber), out InstanceNumber);
            if (!int.TryParse(GetString(dataset, DicomTags.NumberOfFrames), out NumberOfFrames) || NumberOfFrames < 1)
                NumberOfFrames = 1;
            PixelBitsAllocated = GetUint16(dataset, DicomTags.BitsAllocated);
            SamplesPerPixel = GetUint16(dataset, DicomTags.SamplesPerPixel);
            Rows = GetUint16(dataset, DicomTags.Rows);
            Columns = GetUint16(dataset, DicomTags.Columns);

            SeriesDate = GetDateTime(dataset, DicomTags.SeriesDate, DicomTags.SeriesTime);
            // Acquisition falls back to the content, then to the study date and time.
            AcquisitionDate = GetDateTime(dataset, DicomTags.AcquisitionDate, DicomTags.AcquisitionTime)
                ?? GetDateTime(dataset, DicomTags.ContentDate, DicomTags.ContentTime)
                ?? GetDateTime(dataset, DicomTags.StudyDate, DicomTags.StudyTime);

            // Frame rate: Cine Rate, else Recommended Display Frame Rate, else 1000 / Frame Time.
            double frameTime;
            int fps;
            if (int.TryParse(GetString(dataset, 0x00180040u), out fps) || int.TryParse(GetString(dataset, 0x00082144u), out fps))
                FPS = fps;
            else if (double.TryParse(GetString(dataset, DicomTags.FrameTime), NumberStyles.Float, CultureInfo.InvariantCulture, out frameTime) && frameTime > 0)
                FPS = (int)Math.Round(1000 / frameTime);

            IsClampedMode = Modality == "PT" || Modality == "NM";
            IsDefaultInvert = GetString(dataset, 0x00280004u) == "MONOCHROME1";

            float[] centers = GetFloats(GetString(dataset, DicomTags.WindowCenter));
            float[] widths = GetFloats(GetString(dataset, DicomTags.WindowWidth));
            if (centers != null && widths != null && centers.Length > 0 && widths.Length > 0)
            {
                string[] names = DicomUtils.GetStrValues(GetString(dataset, DicomTags.WindowCenterWidthExplanation));
                WindowLevelList = Enumerable.Range(0, Math.Min(centers.Length, widths.Length)).Select(i => new WindowLevelItem
                {
                    Name = names != null && i < names.Length && names[i].Trim().Length > 0 ? names[i].Trim() : "DEFAULT",
                    WindowCenter = centers[i],
                    WindowWidth = widths[i]
                }).ToArray();
            }

            UsedTagList = new Dictionary<uint, object>();
            // A tag the file lacks is kept as null, so it counts as captured.
            foreach (uint tag in GetUsedTags())
                UsedTagList[tag] = GetTagValue(tag, dataset, metaInfo);
        }

        /// <summary>
        /// The value of a tag as text (all values, backslash separated); group 0002 is read from
        /// the meta header. Null when the tag is missing.
        /// </summary>
        public static object GetTagValue(uint tag, DcmDataset dataset, DcmMetaInfo metaInfo)
        {
            if ((tag >> 16) == 0x0002)
                return metaInfo != null ? GetString(metaInfo, tag) : null;
            return dataset != null ? GetString(dataset, tag) : null;
        }

        /// <summary>
        /// The tags shown by the overlays and read by the hanging protocol formulas.
        /// </summary>
        private static HashSet<uint> GetUsedTags()
        {
            var tags = new HashSet<uint>(FixedUsedTags);
            if (OverlaySettings.UsedTags != null)
                tags.UnionWith(OverlaySettings.UsedTags);
            var toolManager = AppManager.Instance != null ? AppManager.Instance.ToolManager : null;
            if (toolManager != null && toolManager.HangingProtocolTool != null)
                tags.UnionWith(toolManager.HangingProtocolTool.GetUsedTags());
            return tags;
        }

        private static string GetString(DcmItem item, uint tag)
        {
            string value = null;
            return item.findAndGetString(new DcmTagKey(tag), ref value).good() && value != null ? value.Trim() : null;
        }

        private static int GetUint16(DcmItem item, uint tag)
        {
            ushort value = 0;
            item.findAndGetUint16(new DcmTagKey(tag), ref value);
            return value;
        }

        private static float[] GetFloats(string value)
        {
            return string.IsNullOrEmpty(value) ? null
                : value.Split(DicomUtils.TagValueSeparator).Select(t => { float f; return float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? (float?)f : null; })
                    .Where(t => t.HasValue).Select(t => t.Value).ToArray();
        }

        private static DateTime? GetDateTime(DcmItem item, uint dateTag, uint timeTag)
        {
            DateTime date;
            if (!DicomFileFormat.TryParseTagDate(GetString(item, dateTag), out date))
                return null;
            TimeSpan time;
            return DicomFileFormat.TryParseTagTime(GetString(item, timeTag), out time) ? date + time : date;
        }
    }

    /// <summary>
    /// The DICOM tag date and time parsing (the formats of DA and TM values).
    /// </summary>
    public static partial class DicomFileFormat
    {
        private static readonly string[] TagDateFormats = { "yyyyMMdd", "yyyy.MM.dd", "yyyy-MM-dd" };
        private static readonly string[] TagTimeFormats = { @"hhmmss\.fff", @"hhmmss\.ff", @"hhmmss\.f", "hhmmss", "hhmm", "hh", @"hh\:mm\:ss", @"hh\:mm" };

        public static bool TryParseTagDate(string value, out DateTime date)
        {
            date = DateTime.MinValue;
            return !string.IsNullOrEmpty(value) && DateTime.TryParseExact(value.Trim(), TagDateFormats, culture, DateTimeStyles.None, out date);
        }

        /// <summary>
        /// Fractions longer than three digits are cut to milliseconds before parsing, as
        /// GetDicomInfo does: "143015.123456" becomes "143015.123".
        /// </summary>
        public static bool TryParseTagTime(string value, out TimeSpan time)
        {
            time = TimeSpan.Zero;
            if (string.IsNullOrEmpty(value))
                return false;
            string strVal = value.Trim();
            int dotIndex = strVal.LastIndexOf('.');
            if (dotIndex > 0 && strVal.Length - dotIndex > 4)
                strVal = strVal.Substring(0, dotIndex + 4);
            return TimeSpan.TryParseExact(strVal, TagTimeFormats, culture, out time);
        }
    }

    /// <summary>
    /// SOP classes of presentation states (grayscale, color, pseudo-color, blending).
    /// </summary>
    public static class PresentationSopClassUiDs
    {
        public static readonly string[] List =
        {
            "1.2.840.10008.5.1.4.1.1.11.1", "1.2.840.10008.5.1.4.1.1.11.2",
            "1.2.840.10008.5.1.4.1.1.11.3", "1.2.840.10008.5.1.4.1.1.11.4"
        };

        public static bool IsPresentationStorage(string sopClassUid)
        {
            return sopClassUid != null && List.Contains(sopClassUid.Trim());
        }
    }
}
