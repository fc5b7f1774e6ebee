/*
 * Expression functions that read DICOM tag values and image properties from whichever of the
 * shared fields `_file`, `_source` and `_image` is set. `_Tag` evaluates its two arguments as
 * hexadecimal group and element strings, packs them into one 32-bit key with `GetTagKey`, and
 * looks that key up in the file or, failing that, the source. The info functions use a similar
 * fallback order, and each returns null when none of the fields it consults is set. `_Number`
 * turns its argument into a double, and `_WindowLevel` formats the current window settings as
 * display text.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using System.Windows.Automation.Peers;
using DraneRia.Images;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Windows.Media.Media3D;
using System.Security.Permissions;
using System.Runtime.CompilerServices;
using System.Windows.Controls.Primitives;

namespace DraneRia.Layout
{
    public partial class ExpressionParser
    {

        /// <summary>
        /// Parses hexadecimal text into `value`, accepting upper- and lower-case digits; null or
        /// empty input fails with `value` left at 0.
        /// </summary>
        private bool _fromHex(Object v, out UInt32 value)
        {
            value = 0;
            if (v == null)
                return false;
            string s = v.ToString();
            if (string.IsNullOrEmpty(s))
                return false;
            // Walks from the rightmost character, with `d` as the place value, so "1A" gives 10×1,
            // then 1×16, which is 26.
            int pos = s.Length;
            UInt32 d = 1;
            while (pos > 0)
            {
                pos--;
                switch (s[pos])
                {
                    case '0': break;
                    case '1': value += d; break;
                    case '2': value += d * 2; break;
                    case '3': value += d * 3; break;
                    case '4': value += d * 4; break;
                    case '5': value += d * 5; break;
                    case '6': value += d * 6; break;
                    case '7': value += d * 7; break;
                    case '8': value += d * 8; break;
                    case '9': value += d * 9; break;
                    case 'a':
                    case 'A': value += d * 10; break;
                    case 'b':
                    case 'B': value += d * 11; break;
                    case 'c':
                    case 'C': value += d * 12; break;
                    case 'd':
                    case 'D': value += d * 13; break;
                    case 'e':
                    case 'E': value += d * 14; break;
                    case 'f':
                    case 'F': value += d * 15; break;
                    default:
                        // Any character that is not a hex digit (a prefix, a sign or a space)
                        // clears the partial result and fails the whole parse.
                        value = 0; return false;
                }
                d *= 16;
            }
            return true;
        }

        /// <summary>
        /// Succeeds only if both parts parse; otherwise `tagKey` stays 0.
        /// </summary>
        public bool GetTagKey(Object group, Object element, out UInt32 tagKey)
        {
            tagKey = 0;
            UInt32 g;
            UInt32 e;
            if (_fromHex(group, out g) && _fromHex(element, out e))
            {
                // The group fills the high 16 bits and the element the low bits, so group "0010"
                // with element "0020" gives 0x00100020.
                tagKey = (g << 16) + e;
                return true;
            }
            return false;
        }

        #region Expression Functions

        private Object _Tag(ExpressionRecord record)
        {
            UInt32 tagKey;
            // Each argument is evaluated by calling its own `Operation` with itself, and the
            // results are passed on as the hex group and element.
            if (GetTagKey(record.Arguments[0].Operation(record.Arguments[0]), record.Arguments[1].Operation(record.Arguments[1]), out tagKey))
            {
                // A loaded file takes precedence over the source, and a bad key or no file and no
                // source yields null.
                if (_file != null)
                    return _file.GetFileTag(tagKey);
                else if (_source != null)
                    return _source.GetTagValue(tagKey);                
            }
            return null;
        }

        private Object _Acquisition(ExpressionRecord record)
        {
            // Falls back to the image's creation date only when neither file nor source info is
            // available.
            if (_file != null)
                return _file.Info.AcquisitionDate;
            else if (_source != null)
                return _source.Info.AcquisitionDate;
            else if (_image != null)
                return _image.CreateDate;
            return null;
        }

        private Object _Laterality(ExpressionRecord record)
        {
            if (_file != null)
                return _file.Info.Laterality;
            else if (_source != null)
                return _source.Info.Laterality;
            return null;
        }

        private Object _ViewPosition(ExpressionRecord record)
        {
            if (_file != null)
                return _file.Info.ViewPosition;
            else if (_source != null)
                return _source.Info.ViewPosition;
            return null;
        }

        private Object _Zoom(ExpressionRecord record)
        {
            if(_image != null)
                return _image.Scale;
            else
                return null;
        }

        private Object _ImageIndex(ExpressionRecord record)
        {
            if (_image != null)
                return _image.ImageIndex;
            else
                return null;
        }

        private Object _ImageCount(ExpressionRecord record)
        {
            if (_image != null)
                return _image.SeriesCount;
            else
                return null;
        }


        private Object _WindowLevel(ExpressionRecord record)
        {
            // The image source is treated as a `ViewerDicomSource` once `HasWindowLevel` reports
            // true.
            if (_image != null && _image.HasWindowLevel())
            {
                var src = _image.ImageSource as ViewerDicomSource;
                var wl = src.CurrentWindowLevel;
                if (wl == null)
                    return ("Unavailable");
                else if (src.Info.IsClampedMode)
                    return ("Max: " + wl.Width.ToString("0.#######") + "(" + Math.Round(100f * wl.Width / (src.PixelMax - src.PixelMin + 1f), 1).ToString("0.00") + "%)"); 
                else
                    return ("L: " + wl.Center.ToString() + " W: " + wl.Width.ToString());
            }
            return null;
        }

        private Object _Number(ExpressionRecord record)
        {
            // Evaluates the single argument and parses its text with the current culture; null or
            // unparsable values give 0.0 rather than null.
            Object o = record.Arguments[0].Operation(record.Arguments[0]);
            double v = 0.0;
            if (o != null && Double.TryParse(o.ToString(), out v))
                return v;
            else
                return 0.0;
        }

        #endregion

    }

}
