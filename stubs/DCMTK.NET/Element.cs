// Stand-in for DCMTK.NET (the .NET wrapper of the DICOM toolkit DCMTK): objects and data elements.
// Values are held as their little endian bytes, as read from or written to a file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace DCMTK.NET
{
    /// <summary>Base of every DICOM object (DCMTK's DcmObject). Objects are managed; Dispose only lets go.</summary>
    public abstract class DcmObject : IDisposable
    {
        protected DcmObject(DcmTag tag)
        {
            Tag = tag;
        }

        public DcmTag Tag { get; internal set; }

        /// <summary>The object that holds this one (an item for an element, a sequence for an item).</summary>
        internal DcmObject Parent { get; set; }

        /// <summary>A deep copy.</summary>
        public abstract DcmObject clone();

        /// <summary>Reads this object from a stream. Only file formats and datasets can be read whole.</summary>
        public virtual OFCondition read(DcmInputStream inStream, E_TransferSyntax xfer = E_TransferSyntax.EXS_Unknown,
            E_GrpLenEncoding glenc = E_GrpLenEncoding.EGL_noChange, uint maxReadLength = 4096)
        {
            // Elements and sequences give EC_IllegalCall in this stub, while DCMTK's DcmElement
            // and DcmSequenceOfItems can read their own values from the stream.
            return OFCondition.EC_IllegalCall;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>A data element (DCMTK's DcmElement): a tag, a VR and a value.</summary>
    public class DcmElement : DcmObject
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        internal byte[] Value;
        /// <summary>Encapsulated pixel data: the basic offset table first, then each fragment.</summary>
        internal List<byte[]> Fragments;
        internal Encoding Charset;

        internal DcmElement(DcmTag tag) : this(tag, tag.VR) { }

        internal DcmElement(DcmTag tag, string vr) : base(new DcmTag(tag.ValueI, vr))
        {
            Charset = Latin1;
        }

        internal string VR { get { return Tag.VR; } }

        public override DcmObject clone()
        {
            var copy = new DcmElement(Tag, VR);
            copy.Value = Value == null ? null : (byte[])Value.Clone();
            if (Fragments != null)
            {
                copy.Fragments = new List<byte[]>();
                foreach (var f in Fragments)
                    copy.Fragments.Add((byte[])f.Clone());
            }
            copy.Charset = Charset;
            return copy;
        }

        /// <summary>Value length in bytes (even, as encoded).</summary>
        public virtual uint getLength()
        {
            if (Fragments != null)
            {
                long sum = 0;
                foreach (var f in Fragments)
                    sum += 8 + f.Length;
                return (uint)(sum + 8);
            }
            return Value == null ? 0u : (uint)Value.Length;
        }

        /// <summary>True when there is no value (or, normalized, only padding).</summary>
        public virtual bool isEmpty(bool normalize = true)
        {
            if (Fragments != null)
                return Fragments.Count == 0;
            if (Value == null || Value.Length == 0)
                return true;
            if (normalize && VRs.IsText(VR))
                return GetText().Trim(' ', '\0').Length == 0;
            return false;
        }

        /// <summary>Number of values.</summary>
        public virtual uint getVM()
        {
            if (Fragments != null)
                return 1;
            if (Value == null || Value.Length == 0)
                return 0;
            if (VRs.IsText(VR))
                return VRs.IsSingleText(VR) ? 1u : (uint)GetText().Split('\\').Length;
            if (VRs.IsBinaryNumber(VR))
                return (uint)(Value.Length / VRs.NumberSize(VR));
            return 1;
        }

        /// <summary>Checks the value against a VM ("1", "2", "1-n", "2-2n", "1-3", ...) and the VR's rules.
        /// Bad codes as the toolkit's: 30 VR violated, 31 VM violated, 32 maximum length violated.</summary>
        public virtual OFCondition checkValue(string vm = "1-n", bool oldFormat = false)
        {
            // The oldFormat argument is ignored. The content check in CheckTextValue covers only
            // DS, IS, UI, CS and DA, and for DA it accepts any mix of digits, '-' and '.'. DCMTK's
            // checkValue also checks the date format, taking the old dotted form only when
            // oldFormat is set, and it checks the content of other string VRs such as TM, AS and
            // PN.
            if (VRs.IsText(VR))
            {
                string[] values = VRs.IsSingleText(VR) ? new[] { GetText() } : GetText().Split('\\');
                int max = VRs.MaxLength(VR);
                foreach (string v in values)
                {
                    if (v.Length > max)
                        return OFCondition.EC_MaximumLengthViolated;
                    if (!CheckTextValue(v.Trim(' ')))
                        return OFCondition.EC_ValueRepresentationViolated;
                }
            }
            return CheckVM(getVM(), vm) ? OFCondition.EC_Normal : OFCondition.EC_ValueMultiplicityViolated;
        }

        private bool CheckTextValue(string v)
        {
            if (v.Length == 0)
                return true;
            double d;
            switch (VR)
            {
                case "DS":
                    return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                case "IS":
                    long l;
                    return long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out l);
                case "UI":
                    foreach (char c in v.TrimEnd('\0'))
                        if (!(c == '.' || (c >= '0' && c <= '9')))
                            return false;
                    return true;
                case "CS":
                    foreach (char c in v)
                        if (!(c == ' ' || c == '_' || (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z')))
                            return false;
                    return true;
                case "DA":
                    foreach (char c in v)
                        if (!(c == '-' || c == '.' || (c >= '0' && c <= '9')))
                            return false;
                    return true;
            }
            return true;
        }

        internal static bool CheckVM(uint count, string vm)
        {
            if (string.IsNullOrEmpty(vm))
                return true;
            int dash = vm.IndexOf('-');
            if (dash < 0)
            {
                uint n;
                return !uint.TryParse(vm, out n) || count == n;
            }
            uint min;
            if (!uint.TryParse(vm.Substring(0, dash), out min))
                return true;
            string upper = vm.Substring(dash + 1);
            if (count < min)
                return false;
            if (upper.EndsWith("n"))
            {
                uint step;
                if (upper.Length > 1 && uint.TryParse(upper.Substring(0, upper.Length - 1), out step) && step > 0)
                    return count % step == 0;
                return true;
            }
            uint max;
            return !uint.TryParse(upper, out max) || count <= max;
        }

        /// <summary>The whole text value, trailing padding removed.</summary>
        internal string GetText()
        {
            if (Value == null || Value.Length == 0)
                return string.Empty;
            return (Charset ?? Latin1).GetString(Value).TrimEnd(' ', '\0');
        }

        /// <summary>The value as text: text VRs as stored, numbers formatted and joined with backslashes.</summary>
        internal bool TryGetString(out string value)
        {
            value = null;
            if (Fragments != null || VR == "SQ")
                return false;
            if (VRs.IsBinaryNumber(VR))
            {
                var sb = new StringBuilder();
                uint vm = getVM();
                for (uint i = 0; i < vm; i++)
                {
                    if (i > 0)
                        sb.Append('\\');
                    sb.Append(FormatNumber(i));
                }
                value = sb.ToString();
                return true;
            }
            value = GetText();
            return true;
        }

        private string FormatNumber(uint pos)
        {
            int size = VRs.NumberSize(VR);
            int at = (int)pos * size;
            switch (VR)
            {
                case "US": return BitConverter.ToUInt16(Value, at).ToString(CultureInfo.InvariantCulture);
                case "SS": return BitConverter.ToInt16(Value, at).ToString(CultureInfo.InvariantCulture);
                case "UL": return BitConverter.ToUInt32(Value, at).ToString(CultureInfo.InvariantCulture);
                case "SL": return BitConverter.ToInt32(Value, at).ToString(CultureInfo.InvariantCulture);
                case "FL": return BitConverter.ToSingle(Value, at).ToString("R", CultureInfo.InvariantCulture);
                case "FD": return BitConverter.ToDouble(Value, at).ToString("R", CultureInfo.InvariantCulture);
                case "SV": return BitConverter.ToInt64(Value, at).ToString(CultureInfo.InvariantCulture);
                case "UV": return BitConverter.ToUInt64(Value, at).ToString(CultureInfo.InvariantCulture);
                case "AT":
                    return string.Format(CultureInfo.InvariantCulture, "({0:x4},{1:x4})",
                        BitConverter.ToUInt16(Value, at), BitConverter.ToUInt16(Value, at + 2));
            }
            return string.Empty;
        }

        /// <summary>Value number pos as a double, from binary numbers or DS/IS text.</summary>
        internal bool TryGetNumber(uint pos, out double value)
        {
            // Every getFloat32, getFloat64, getUint16, getUint32 and getSint32 call comes through
            // here. The stub converts across VRs, so a UL, DS, IS or UN value can be read through
            // any of these calls. In DCMTK, an element whose VR does not support a given getter
            // gives EC_IllegalCall instead.
            value = 0;
            if (Value == null || Fragments != null)
                return false;
            int size = VRs.NumberSize(VR);
            if (size > 0 && VR != "AT")
            {
                int at = (int)pos * size;
                if (at + size > Value.Length)
                    return false;
                switch (VR)
                {
                    case "US": case "OW": value = BitConverter.ToUInt16(Value, at); return true;
                    case "SS": value = BitConverter.ToInt16(Value, at); return true;
                    case "UL": case "OL": value = BitConverter.ToUInt32(Value, at); return true;
                    case "SL": value = BitConverter.ToInt32(Value, at); return true;
                    case "FL": case "OF": value = BitConverter.ToSingle(Value, at); return true;
                    case "FD": case "OD": value = BitConverter.ToDouble(Value, at); return true;
                    case "SV": value = BitConverter.ToInt64(Value, at); return true;
                    case "UV": case "OV": value = BitConverter.ToUInt64(Value, at); return true;
                }
                return false;
            }
            if (VRs.IsText(VR) || VR == "UN")
            {
                string[] values = GetText().Split('\\');
                if (pos >= values.Length)
                    return false;
                return ParseNumber(values[pos], out value);
            }
            return false;
        }

        internal static bool ParseNumber(string text, out double value)
        {
            text = text.Trim(' ', '\0');
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        public OFCondition getOFString(ref string value, uint pos, bool normalize = true)
        {
            if (Fragments != null || VR == "SQ")
                return OFCondition.EC_IllegalCall;
            if (VRs.IsBinaryNumber(VR))
            {
                if (pos >= getVM())
                    return OFCondition.EC_IllegalParameter;
                value = FormatNumber(pos);
                return OFCondition.EC_Normal;
            }
            if (VRs.IsText(VR) || VR == "UN")
            {
                string text = GetText();
                string[] values = VRs.IsSingleText(VR) ? new[] { text } : text.Split('\\');
                if (pos >= values.Length)
                    return OFCondition.EC_IllegalParameter;
                // Normalizing here trims leading spaces as well as trailing ones for every text
                // VR. DCMTK keeps leading spaces for ST, LT and UT, because they are significant
                // in those VRs.
                value = normalize ? values[pos].Trim(' ') : values[pos];
                return OFCondition.EC_Normal;
            }
            return OFCondition.EC_IllegalCall;
        }

        public OFCondition getFloat32(ref float value, uint pos = 0)
        {
            double d;
            if (!TryGetNumber(pos, out d))
                return OFCondition.EC_IllegalParameter;
            value = (float)d;
            return OFCondition.EC_Normal;
        }

        public OFCondition getFloat64(ref double value, uint pos = 0)
        {
            double d;
            if (!TryGetNumber(pos, out d))
                return OFCondition.EC_IllegalParameter;
            value = d;
            return OFCondition.EC_Normal;
        }

        internal OFCondition getUint16(ref ushort value, uint pos = 0)
        {
            double d;
            if (!TryGetNumber(pos, out d) || d < 0 || d > ushort.MaxValue)
                return OFCondition.EC_IllegalParameter;
            value = (ushort)d;
            return OFCondition.EC_Normal;
        }

        public OFCondition getUint32(ref uint value, uint pos = 0)
        {
            double d;
            if (!TryGetNumber(pos, out d) || d < 0 || d > uint.MaxValue)
                return OFCondition.EC_IllegalParameter;
            value = (uint)d;
            return OFCondition.EC_Normal;
        }

        internal OFCondition getSint32(ref int value, uint pos = 0)
        {
            double d;
            if (!TryGetNumber(pos, out d) || d < int.MinValue || d > uint.MaxValue)
                return OFCondition.EC_IllegalParameter;
            value = d > int.MaxValue ? unchecked((int)(uint)d) : (int)d;
            return OFCondition.EC_Normal;
        }

        /// <summary>A copy of the value bytes in memory from Marshal.AllocHGlobal; the caller frees it
        /// with Marshal.FreeHGlobal.</summary>
        public OFCondition getUint8Array(ref IntPtr data)
        {
            byte[] bytes = Value;
            if (Fragments != null)
                return OFCondition.EC_IllegalCall;
            if (bytes == null || bytes.Length == 0)
            {
                data = IntPtr.Zero;
                return OFCondition.EC_Normal;
            }
            data = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, data, bytes.Length);
            return OFCondition.EC_Normal;
        }

        /// <summary>Sets the value from text, converting it to binary numbers for binary VRs.</summary>
        internal OFCondition PutString(string text)
        {
            text = text ?? string.Empty;
            Fragments = null;
            if (VRs.IsBinaryNumber(VR))
            {
                if (text.Length == 0)
                {
                    Value = new byte[0];
                    return OFCondition.EC_Normal;
                }
                string[] parts = text.Split('\\');
                int size = VRs.NumberSize(VR);
                var bytes = new byte[parts.Length * size];
                for (int i = 0; i < parts.Length; i++)
                {
                    double d;
                    if (VR == "AT")
                    {
                        uint tag;
                        string t = parts[i].Trim(' ', '(', ')').Replace(",", "");
                        if (!uint.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out tag))
                            return OFCondition.EC_InvalidValue;
                        BitConverter.GetBytes((ushort)(tag >> 16)).CopyTo(bytes, i * 4);
                        BitConverter.GetBytes((ushort)tag).CopyTo(bytes, i * 4 + 2);
                        continue;
                    }
                    if (!ParseNumber(parts[i], out d))
                        return OFCondition.EC_InvalidValue;
                    WriteNumber(bytes, i * size, d);
                }
                Value = bytes;
                return OFCondition.EC_Normal;
            }
            byte[] raw = (Charset ?? Latin1).GetBytes(text);
            if ((raw.Length & 1) != 0)
            {
                Array.Resize(ref raw, raw.Length + 1);
                raw[raw.Length - 1] = VRs.PadByte(VR);
            }
            Value = raw;
            return OFCondition.EC_Normal;
        }

        internal void WriteNumber(byte[] bytes, int at, double d)
        {
            switch (VR)
            {
                case "US": case "OW": BitConverter.GetBytes((ushort)d).CopyTo(bytes, at); break;
                case "SS": BitConverter.GetBytes((short)d).CopyTo(bytes, at); break;
                case "UL": case "OL": BitConverter.GetBytes((uint)d).CopyTo(bytes, at); break;
                case "SL": BitConverter.GetBytes((int)d).CopyTo(bytes, at); break;
                case "FL": case "OF": BitConverter.GetBytes((float)d).CopyTo(bytes, at); break;
                case "FD": case "OD": BitConverter.GetBytes(d).CopyTo(bytes, at); break;
                case "SV": BitConverter.GetBytes((long)d).CopyTo(bytes, at); break;
                case "UV": case "OV": BitConverter.GetBytes((ulong)d).CopyTo(bytes, at); break;
            }
        }

        /// <summary>Sets value number pos of a binary element, growing it when needed.</summary>
        internal OFCondition PutNumber(double d, uint pos)
        {
            int size = VRs.NumberSize(VR);
            if (size == 0 || VR == "AT")
            {
                if (pos != 0)
                    return OFCondition.EC_IllegalCall;
                return PutString(d.ToString("R", CultureInfo.InvariantCulture));
            }
            int need = (int)(pos + 1) * size;
            var bytes = Value ?? new byte[0];
            if (bytes.Length < need)
                Array.Resize(ref bytes, need);
            WriteNumber(bytes, (int)pos * size, d);
            Value = bytes;
            return OFCondition.EC_Normal;
        }
    }

    /// <summary>A sequence of items (DCMTK's DcmSequenceOfItems).</summary>
    public class DcmSequenceOfItems : DcmElement
    {
        internal readonly List<DcmItem> Items = new List<DcmItem>();

        /// <summary>
        /// The readAsUN argument is ignored in this stub. In DCMTK it marks a sequence that was
        /// read from a UN element, and that sequence's content is then parsed as implicit VR little
        /// endian.
        /// </summary>
        public DcmSequenceOfItems(DcmTag tag, bool readAsUN = false) : base(tag, "SQ") { }

        internal DcmSequenceOfItems(DcmTagKey key) : base(new DcmTag(key.ValueI, "SQ"), "SQ") { }

        public override DcmObject clone()
        {
            var copy = new DcmSequenceOfItems(Tag);
            foreach (var item in Items)
                copy.insert((DcmItem)item.clone());
            return copy;
        }

        public uint card() { return (uint)Items.Count; }

        public override uint getVM() { return 1; }

        public override bool isEmpty(bool normalize = true) { return Items.Count == 0; }

        public override uint getLength()
        {
            // The length is always measured as explicit VR little endian with explicit item
            // lengths. DCMTK's getLength takes the transfer syntax and encoding type as arguments,
            // and by default it measures as implicit VR little endian with undefined lengths.
            return (uint)DcmWriter.SequenceValueLength(this, E_TransferSyntax.EXS_LittleEndianExplicit, E_EncodingType.EET_ExplicitLength);
        }

        public override OFCondition checkValue(string vm = "1-n", bool oldFormat = false)
        {
            return CheckVM(card(), vm) ? OFCondition.EC_Normal : OFCondition.EC_ValueMultiplicityViolated;
        }

        public DcmItem getItem(uint num)
        {
            return num < Items.Count ? Items[(int)num] : null;
        }

        /// <summary>Inserts an item at position where (at the end by default), or before it.</summary>
        public OFCondition insert(DcmItem item, uint where = uint.MaxValue, bool before = false)
        {
            if (item == null)
                return OFCondition.EC_IllegalCall;
            int at = where >= Items.Count ? Items.Count : (int)where + (before ? 0 : 1);
            if (where >= Items.Count)
                at = Items.Count;
            Items.Insert(at, item);
            item.Parent = this;
            return OFCondition.EC_Normal;
        }

        public DcmItem remove(uint num)
        {
            if (num >= Items.Count)
                return null;
            var item = Items[(int)num];
            Items.RemoveAt((int)num);
            item.Parent = null;
            return item;
        }

    }
}
