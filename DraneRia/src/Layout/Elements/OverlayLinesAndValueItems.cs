/*
 * Turns overlay text templates into tile captions. OverlaySettings.Init parses the colours and
 * then compiles each OverlayLine. Compiling splits Fields on '|' into fields, and each field into
 * literal text, [value] items and {tag} items built by the ValueItem factories. GetText then has
 * every item set its Content from a TileImage and joins the fields that have no empty
 * hide-if-empty item. Compile recreates the static UsedTags set before any line is parsed, and the
 * {…} items add their tags to it, so Init must run before GetText.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using DraneRia.Images;
using System.Text;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using DraneRia.ViewModels;

namespace DraneRia.Layout.Elements
{
    /// <summary>
    /// One overlay line. Fields holds '|'-separated fields such as "Zoom [zoom:0.0]|{TagName}",
    /// whose literal text and bracketed items are joined without separators.
    /// </summary>
    public class OverlayLine
    {
        public int Line;
        public string Fields;
        public bool LateralityOnly;

        /// <summary>
        /// Built by Compile from Fields and not serialized; it is null until Compile runs.
        /// </summary>
        [JsonIgnore]
        internal OverlayField[] Items { get; private set; }

        /// <summary>
        /// True when any item is mutable (zoom, series position, window level), so callers can
        /// refresh with GetText(…, true).
        /// </summary>
        [JsonIgnore]
        public bool HasMutable { get; private set; }

        /// <summary>
        /// Expects index on the opening bracket. It skips the bracket, collects up to endChar and
        /// skips that too, e.g. "[zoom:0.0]x" returns "zoom:0.0" with index on 'x'. Without an
        /// endChar it reads to the end of the field.
        /// </summary>
        private string ReadBlock(string field, ref int index, int len, char endChar)
        {
            StringBuilder val = new StringBuilder();
            index++;
            while (index < len && field[index] != endChar)
            {
                val.Append(field[index]);
                index++;
            }
            index++;
            return val.ToString();
        }
        /// <summary>
        /// Reads literal text up to the next '[' or '{'. It is only called on a non-bracket
        /// character, so it consumes at least one character and Compile's loop advances.
        /// </summary>
        private string ReadString(string field, ref int index, int len)
        {
            StringBuilder val = new StringBuilder();
            while (index < len  && (field[index] != '[' && field[index] != '{'))
            {
                val.Append(field[index]);
                index++;
            }
            return val.ToString();
        }

        public void Compile()
        {
            List<OverlayField> list = new List<OverlayField>();
            HasMutable = false;
            if (!string.IsNullOrEmpty(Fields))
            {
                // An empty field still adds an OverlayField with no items, which contributes
                // nothing but a separating space.
                foreach (string field in Fields.Split('|'))
                {
                    OverlayField line = new OverlayField();
                    list.Add(line);
                    int index = 0;
                    int len = field.Length;
                    while (index < len)
                    {
                        ValueItem valueItem;
                        switch (field[index])
                        {
                            case '[': valueItem = ValueItem.ParseValue(ReadBlock(field, ref index, len, ']')); break;
                            case '{': valueItem = ValueItem.ParseTag(ReadBlock(field, ref index, len, '}')); break;
                            default: valueItem = new ValueItemString(ReadString(field, ref index, len)); break;
                        }
                        // Unknown value names and tag names that fail to parse yield null and are
                        // left out of the field.
                        if (valueItem != null)
                        {
                            HasMutable |= valueItem.IsMutable;
                            line.Items.Add(valueItem);
                        }
                    }
                }
            }
            Items = list.ToArray();
        }
        /// <summary>
        /// With mutableOnly set, non-mutable items keep the Content from the previous call, so a
        /// full call must come first for tag and acquisition items to have text.
        /// </summary>
        public string GetText(TileImage tileImage, bool mutableOnly)
        {
            StringBuilder text = new StringBuilder();
            foreach (OverlayField line in Items)
            {
                foreach (ValueItem valueItem in line.Items)
                {
                    if (!mutableOnly || valueItem.IsMutable)
                        valueItem.SetContent(tileImage);
                }
                // A field appears only if none of its HideIfEmpty items is empty. For example,
                // "Dose {tag}" is dropped whole, label included, when the tag has no value.
                if (line.Items.All(t => !t.HideIfEmpty || !string.IsNullOrEmpty(t.Content)))
                {
                    // Shown fields are separated by a single space.
                    if (text.Length > 0 && !string.IsNullOrEmpty(" "))
                        text.Append(" ");
                    foreach (ValueItem valueItem in line.Items)
                    {
                        text.Append(valueItem.Content);
                    }
                }
            }
            return text.ToString();
        }
    }
    public class OverlaySettings
    {
        public int LineCount;
        public int MaxTextHeight;
        public string FontName;
        public string Color;
        /// <summary>
        /// Colours (hex AARRGGBB like Color) of the patient position letters, the image labels
        /// and the year of historical images; empty takes the text colour.
        /// </summary>
        public string PositionColor;
        public string InfoColor;
        public string YearColor;
        /// <summary>
        /// Overlay text size in percent of the standard size.
        /// </summary>
        public int FontSize = 100;
        public bool AutoGroup;
        public HistoryViewConfigType HistoryView;
        public string GroupModality;
        public string LeftAlignLaterality;
        public string RightAlignLaterality;
        public OverlayLine[] Left;
        public OverlayLine[] Right;
        /// <summary>
        /// Static, so shared by all settings objects; each Compile replaces it with the tags
        /// referenced by that object's {…} items.
        /// </summary>
        public static HashSet<uint> UsedTags;

        [JsonIgnore]
        public Color FontColor;

        [JsonIgnore]
        public Typeface Typeface;

        [JsonIgnore]
        public Brush TColor, PColor, IColor, YColor;

        private void Compile()
        {
            UsedTags = new HashSet<uint>();
            if (Left == null)
                Left = new OverlayLine[0];
            else
            {
                foreach (OverlayLine ovLine in Left)
                {
                    ovLine.Compile();
                }
            }
            if (Right == null)
                Right = new OverlayLine[0];
            else
            {
                foreach (OverlayLine ovLine in Right)
                {
                    ovLine.Compile();
                }
            }
        }
        internal void Init()
        {
            uint color;
            // Read as AARRGGBB, e.g. "80FF0000" gives alpha 0x80 and red 0xFF. Missing or non-hex
            // text falls back to 0xFF33B0DE.
            if (!uint.TryParse(Color, NumberStyles.HexNumber, null, out color))
                color = 0xFF33B0DE;
            FontColor = System.Windows.Media.Color.FromArgb((byte)((color >> 24) & 255), (byte)((color >> 16) & 255), (byte)((color >> 8) & 255), (byte)((color) & 255));
            TColor = new SolidColorBrush(FontColor);
            // A frozen brush cannot change and can be shared between threads.
            TColor.Freeze();
            // ParseBrush returns null for empty or non-hex text, so each of these falls back to
            // the text brush.
            PColor = ParseBrush(PositionColor) ?? TColor;
            IColor = ParseBrush(InfoColor) ?? TColor;
            YColor = ParseBrush(YearColor) ?? TColor;
            Typeface = new Typeface(FontName);
            // Runs last, so UsedTags is reset before the lines' tag items add to it.
            Compile();
        }

        private static Brush ParseBrush(string value)
        {
            uint color;
            if (string.IsNullOrEmpty(value) || !uint.TryParse(value, NumberStyles.HexNumber, null, out color))
                return null;
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)((color >> 24) & 255), (byte)((color >> 16) & 255), (byte)((color >> 8) & 255), (byte)((color) & 255)));
            brush.Freeze();
            return brush;
        }
    }
    public abstract class ValueItem
    {
        /// <summary>
        /// Uses the application culture for month names and the AM/PM designator.
        /// ValueItemFormat.String and any other format give an empty string.
        /// </summary>
        public static string FormatDate(DateTime date, ValueItemFormat format)
        {
            switch (format)
            {
                case ValueItemFormat.DateTime: return date.ToString("yyyy-MMM-dd hh:mm:ss tt", AppManager.Instance.Culture);
                case ValueItemFormat.Date: return date.ToString("yyyy-MMM-dd", AppManager.Instance.Culture);
                case ValueItemFormat.Time: return date.ToString("hh:mm:ss tt", AppManager.Instance.Culture);
                default: return "";
            }
        }
        public bool IsMutable { get; protected set; }
        public bool HideIfEmpty { get; protected set; }
        public string Content { get; protected set; }

        public virtual void SetContent(TileImage tileImage)
        {
        }
        /// <summary>
        /// The text after the first colon names the format, matched case-insensitively, e.g. "date"
        /// gives Date. Missing or unknown text gives String.
        /// </summary>
        private static ValueItemFormat ParseFormat(string[] keys)
        {
            ValueItemFormat format;
            return keys.Length > 1 && Enum.TryParse(keys[1], true, out format) ? format : ValueItemFormat.String;
        }
        /// <summary>
        /// Resolves the tag name before the colon and records it in UsedTags. Any exception is
        /// logged and null is returned, so Compile skips the item.
        /// </summary>
        public static ValueItem ParseTag(string data)
        {
            string[] keys = data.Split(':');
            try
            {
                uint tag = DraneRia.Images.DicomTags.GetTagByName(keys[0]);
                OverlaySettings.UsedTags.Add(tag);
                return new ValueItemTag(tag, ParseFormat(keys));
            }
            catch (Exception ex)
            {
                AppManager.LogError("Parse Tag Name", ex);
            }
            return null;
        }
        /// <summary>
        /// Names are matched case-insensitively. Both acquisition names build the same item, whose
        /// format decides date, time or both. Unrecognised names return null.
        /// </summary>
        public static ValueItem ParseValue(string data)
        {
            string[] keys = data.Split(':');
            switch (keys[0].ToLower())
            {
                case "acquisitiondate":
                case "acquisitiontime":
                    return new ValueItemAcquisition(ParseFormat(keys));
                case "exposureinmas":
                    return new ValueItemExposureInMas(keys.Length > 1 ? keys[1] : null);
                case "imagesize":
                    return new ValueItemImageSize();
                case "imagenumberinseries":
                    return new ValueItemSeriesCount();
                case "windowlevel":
                    return new ValueItemWindowLevel();
                case "zoom":
                    return new ValueItemZoom(keys.Length > 1 ? keys[1] : null);
                default:
                    return null;
            }
        }
    }
    /// <summary>
    /// Literal text whose Content is fixed at compile time; SetContent leaves it unchanged.
    /// </summary>
    public class ValueItemString: ValueItem
    {
        public ValueItemString(string content)
        {
            IsMutable = false;
            Content = content;
        }
    }
    public class ValueItemTag : ValueItem
    {
        private uint _tag;
        private ValueItemFormat _format;

        public ValueItemTag(uint tag, ValueItemFormat format)
        {
            IsMutable = false;
            HideIfEmpty = true;
            _tag = tag;
            _format = format;
        }
        /// <summary>
        /// Non-DICOM sources give an empty string, which hides the field. The Date and Time formats
        /// reformat DICOM date or time text. If that parse fails, or another format is chosen, the
        /// raw tag text is kept. A time is added to today's date only so FormatDate can format it.
        /// </summary>
        public override void SetContent(TileImage tileImage)
        {
            string text = "";
            ViewerDicomSource source = tileImage.ImageSource as ViewerDicomSource;
            if (source != null)
            {
                text = Convert.ToString(source.GetTagValue(_tag), CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(text))
                {
                    if (_format == ValueItemFormat.Date)
                    {
                        DateTime date;
                        if (DicomFileFormat.TryParseTagDate(text, out date))
                            text = FormatDate(date, ValueItemFormat.Date);
                    }
                    else
                    {
                        TimeSpan time;
                        if (_format == ValueItemFormat.Time && DicomFileFormat.TryParseTagTime(text, out time))
                            text = FormatDate(DateTime.Today.Add(time), ValueItemFormat.Time);
                    }
                }
            }
            Content = text;
        }
    }
    public class ValueItemAcquisition : ValueItem
    {
        private ValueItemFormat _format;

        public ValueItemAcquisition(ValueItemFormat format)
        {
            IsMutable = false;
            _format = format;
        }
        public override void SetContent(TileImage tileImage)
        {
            // DICOM images use the acquisition date from their info and other images use the
            // tile's creation date; null gives empty text.
            DateTime? date = tileImage.ImageSource is ViewerDicomSource ? (tileImage.ImageSource as ViewerDicomSource).Info.AcquisitionDate : tileImage.CreateDate;
            Content = date != null ? FormatDate(date.Value, _format) : "";
        }
    }
    public class ValueItemZoom : ValueItem
    {
        private string _format;

        public ValueItemZoom(string format)
        {
            IsMutable = true;
            _format = format;
        }
        public override void SetContent(TileImage tileImage)
        {
            // Formatted with the text after the colon, e.g. "[zoom:0.00]" shows a scale of 1.5 as
            // "1.50". With no format, the default is used.
            Content = tileImage.Scale.ToString(_format);
        }
    }
    public class ValueItemSeriesCount : ValueItem
    {
        public ValueItemSeriesCount()
        {
            IsMutable = true;
        }
        public override void SetContent(TileImage tileImage)
        {
            // ImageIndex is zero-based, so index 2 of 10 images shows "3/10".
            Content = (tileImage.ImageIndex + 1).ToString("D") + "/" + tileImage.SeriesCount.ToString("D");
        }
    }
    public class ValueItemWindowLevel : ValueItem
    {
        public ValueItemWindowLevel()
        {
            IsMutable = true;
        }
        public override void SetContent(TileImage tileImage)
        {
            if (tileImage.HasWindowLevel())
            {
                WindowLevelInfo info = (tileImage.ImageSource as ViewerDicomSource).CurrentWindowLevel;
                if (info == null)
                    Content = "Unavailable";
                else
                {
                    // Clamped mode shows the width and its share of the source's maximum pixel
                    // value, e.g. width 500 with PixelMax 1000 shows "Max: 500(50.00%)". Otherwise
                    // centre and width are shown.
                    if ((tileImage.ImageSource as ViewerDicomSource).Info.IsClampedMode)
                        Content = "Max: " + info.Width.ToString("0.#######") + "(" + (Math.Round(100.0f * info.Width / (tileImage.ImageSource as ViewerDicomSource).PixelMax, 1).ToString("0.00")) + "%)";
                    else
                        Content = "L: " + info.Center.ToString() + " W: " + info.Width.ToString();
                }
            }
            else
                Content = "";
        }
    }
    public class ValueItemImageSize : ValueItem
    {
        public ValueItemImageSize()
        {
            IsMutable = false;
        }
        public override void SetContent(TileImage tileImage)
        {
            // Shows the source size, e.g. "512x512 px".
            Content = tileImage.ImageSource.Width.ToString() + "x" + tileImage.ImageSource.Height.ToString() + " px";
        }
    }
    public class ValueItemExposureInMas : ValueItem
    {
        private string _format;

        public ValueItemExposureInMas(string format)
        {
            IsMutable = false;
            HideIfEmpty = true;
            _format = format;
        }
        public override void SetContent(TileImage tileImage)
        {
            string text = "";
            ViewerDicomSource source = tileImage.ImageSource as ViewerDicomSource;
            if (source != null)
            {
                float time, current;
                // Both tag values must parse as numbers; otherwise the text stays empty and the
                // field is hidden.
                if (float.TryParse(Convert.ToString(source.GetTagValue(0x00181150u), CultureInfo.InvariantCulture), out time) && float.TryParse(Convert.ToString(source.GetTagValue(0x00181151u), CultureInfo.InvariantCulture), out current))
                {
                    // The product of the two values divided by 1000, e.g. 100 and 200 give 20,
                    // formatted with the text after the colon.
                    text = (current * time / 1000.0f).ToString(_format);
                }
            }
            Content = text;
        }
    }
}
