// Stand-in for DCMTK.NET (the .NET wrapper of the DICOM toolkit DCMTK): items, datasets and the meta header.
using System;
using System.Collections.Generic;
using System.Text;

namespace DCMTK.NET
{
    /// <summary>An item: elements ordered by tag (DCMTK's DcmItem).</summary>
    public class DcmItem : DcmObject
    {
        internal readonly SortedList<uint, DcmElement> Elements = new SortedList<uint, DcmElement>();

        public DcmItem(bool ownsContent = false) : base(new DcmTag(0xFFFEE000u, "na")) { }

        public override DcmObject clone()
        {
            var copy = CreateEmpty();
            foreach (var e in Elements.Values)
                copy.insert((DcmElement)e.clone(), true);
            return copy;
        }

        internal virtual DcmItem CreateEmpty() { return new DcmItem(); }

        public bool isEmpty(bool normalize = true) { return Elements.Count == 0; }

        /// <summary>Inserts an element in tag order. An element with the same tag is replaced only when
        /// replaceOld is set; otherwise the insert fails with "Doubled tag".</summary>
        public OFCondition insert(DcmElement elem, bool replaceOld = false, bool checkInsertOrder = false)
        {
            if (elem == null)
                return OFCondition.EC_IllegalCall;
            uint key = elem.Tag.ValueI;
            if (Elements.ContainsKey(key))
            {
                if (!replaceOld)
                    return OFCondition.EC_DoubledTag;
                Elements[key].Parent = null;
            }
            Elements[key] = elem;
            elem.Parent = this;
            if (elem.Charset == null || (VRs.IsText(elem.VR) && elem.Value == null))
                elem.Charset = GetCharset();
            return OFCondition.EC_Normal;
        }

        /// <summary>The element with this tag, here or (searchIntoSub) in the items of nested sequences, depth first.</summary>
        internal DcmElement Find(uint tag, bool searchIntoSub)
        {
            DcmElement e;
            if (Elements.TryGetValue(tag, out e))
                return e;
            if (searchIntoSub)
            {
                foreach (var element in Elements.Values)
                {
                    var seq = element as DcmSequenceOfItems;
                    if (seq == null)
                        continue;
                    foreach (var item in seq.Items)
                    {
                        var found = item.Find(tag, true);
                        if (found != null)
                            return found;
                    }
                }
            }
            return null;
        }

        internal bool tagExists(DcmTagKey key, bool searchIntoSub = false)
        {
            return Find(key.ValueI, searchIntoSub) != null;
        }

        public bool tagExistsWithValue(DcmTagKey key, bool searchIntoSub = false)
        {
            var e = Find(key.ValueI, searchIntoSub);
            return e != null && !e.isEmpty(false);
        }

        public OFCondition findAndGetElement(DcmTagKey key, ref DcmElement element, bool searchIntoSub = false, bool createCopy = false)
        {
            var e = Find(key.ValueI, searchIntoSub);
            if (e == null)
            {
                element = null;
                return OFCondition.EC_TagNotFound;
            }
            element = createCopy ? (DcmElement)e.clone() : e;
            return OFCondition.EC_Normal;
        }

        /// <summary>The whole value as text (all values, backslash separated, trailing padding removed).
        /// An empty element gives an empty string.</summary>
        public OFCondition findAndGetString(DcmTagKey key, ref string value, bool searchIntoSub = false)
        {
            var e = Find(key.ValueI, searchIntoSub);
            if (e == null)
            {
                value = null;
                return OFCondition.EC_TagNotFound;
            }
            string text;
            if (!e.TryGetString(out text))
            {
                value = null;
                return OFCondition.EC_IllegalCall;
            }
            value = text;
            return OFCondition.EC_Normal;
        }

        public OFCondition findAndGetFloat64(DcmTagKey key, ref double value, uint pos = 0, bool searchIntoSub = false)
        {
            var e = Find(key.ValueI, searchIntoSub);
            if (e == null)
                return OFCondition.EC_TagNotFound;
            return e.getFloat64(ref value, pos);
        }

        public OFCondition findAndGetUint16(DcmTagKey key, ref ushort value, uint pos = 0, bool searchIntoSub = false)
        {
            var e = Find(key.ValueI, searchIntoSub);
            if (e == null)
                return OFCondition.EC_TagNotFound;
            return e.getUint16(ref value, pos);
        }

        public OFCondition findAndGetUint32(DcmTagKey key, ref uint value, uint pos = 0, bool searchIntoSub = false)
        {
            var e = Find(key.ValueI, searchIntoSub);
            if (e == null)
                return OFCondition.EC_TagNotFound;
            return e.getUint32(ref value, pos);
        }

        /// <summary>A signed 32-bit value from SL/SS/US/UL or IS text.</summary>
        public OFCondition findAndGetSint32(DcmTagKey key, ref int value, uint pos = 0, bool searchIntoSub = false)
        {
            var e = Find(key.ValueI, searchIntoSub);
            if (e == null)
                return OFCondition.EC_TagNotFound;
            return e.getSint32(ref value, pos);
        }

        /// <summary>The toolkit's "long int" (32 bits on the product's platform).</summary>
        public OFCondition findAndGetLongInt(DcmTagKey key, ref int value, uint pos = 0, bool searchIntoSub = false)
        {
            return findAndGetSint32(key, ref value, pos, searchIntoSub);
        }

        public OFCondition findAndGetSequence(DcmTagKey key, ref DcmSequenceOfItems sequence, bool searchIntoSub = false, bool createCopy = false)
        {
            var e = Find(key.ValueI, searchIntoSub);
            if (e == null)
            {
                sequence = null;
                return OFCondition.EC_TagNotFound;
            }
            var seq = e as DcmSequenceOfItems;
            if (seq == null)
            {
                sequence = null;
                return OFCondition.EC_InvalidVR;
            }
            sequence = createCopy ? (DcmSequenceOfItems)seq.clone() : seq;
            return OFCondition.EC_Normal;
        }

        /// <summary>Item itemNum of a sequence of this item (-1: the last one).</summary>
        public OFCondition findAndGetSequenceItem(DcmTagKey key, ref DcmItem item, int itemNum = 0, bool createCopy = false)
        {
            DcmSequenceOfItems seq = null;
            var result = findAndGetSequence(key, ref seq);
            if (result.bad())
            {
                item = null;
                return result;
            }
            int index = itemNum < 0 ? seq.Items.Count - 1 : itemNum;
            if (index < 0 || index >= seq.Items.Count)
            {
                item = null;
                return OFCondition.EC_IllegalParameter;
            }
            item = createCopy ? (DcmItem)seq.Items[index].clone() : seq.Items[index];
            return OFCondition.EC_Normal;
        }

        /// <summary>Puts text into the element of this tag (created with the dictionary's VR when absent).
        /// For binary VRs (US, SS, UL, SL, FL, FD, AT) the backslash separated text is converted to numbers.</summary>
        public OFCondition putAndInsertString(DcmTagKey key, string value, bool replaceOld = true)
        {
            if (!replaceOld && Elements.ContainsKey(key.ValueI))
                return OFCondition.EC_DoubledTag;
            string vr = DCMTK.Tags.GetVR(key.ValueI);
            if (vr == "SQ")
                return OFCondition.EC_IllegalCall;
            if (vr == "UN")
                vr = "LO";
            var e = new DcmElement(new DcmTag(key.ValueI, vr), vr);
            e.Charset = GetCharset();
            var result = e.PutString(value);
            if (result.bad())
                return result;
            return insert(e, true);
        }

        public OFCondition putAndInsertUint16(DcmTagKey key, ushort value, uint pos = 0, bool replaceOld = true)
        {
            return PutNumber(key, value, pos, replaceOld, "US");
        }

        public OFCondition putAndInsertUint32(DcmTagKey key, uint value, uint pos = 0, bool replaceOld = true)
        {
            return PutNumber(key, value, pos, replaceOld, "UL");
        }

        private OFCondition PutNumber(DcmTagKey key, double value, uint pos, bool replaceOld, string naturalVR)
        {
            DcmElement e;
            Elements.TryGetValue(key.ValueI, out e);
            if (e != null && pos == 0 && !replaceOld)
                return OFCondition.EC_DoubledTag;
            if (e == null || (pos == 0 && replaceOld))
            {
                string vr = DCMTK.Tags.GetVR(key.ValueI);
                if (!VRs.IsBinaryNumber(vr) && !VRs.IsText(vr))
                    vr = naturalVR;
                e = new DcmElement(new DcmTag(key.ValueI, vr), vr);
                insert(e, true);
            }
            return e.PutNumber(value, pos);
        }

        /// <summary>The character set of this item's dataset (0008,0005), Latin-1 when none is given.</summary>
        internal Encoding GetCharset()
        {
            DcmObject o = this;
            while (o != null)
            {
                var item = o as DcmItem;
                if (item != null)
                {
                    DcmElement cs;
                    if (item.Elements.TryGetValue(0x00080005, out cs))
                        return Charsets.FromTerm(cs.GetText());
                }
                o = o.Parent;
            }
            return Charsets.Default;
        }
    }

    /// <summary>The main dataset of a file (DCMTK's DcmDataset).</summary>
    public class DcmDataset : DcmItem
    {
        internal E_TransferSyntax OriginalXfer = E_TransferSyntax.EXS_Unknown;
        internal string OriginalXferUid;

        public DcmDataset() : base(false) { }

        internal override DcmItem CreateEmpty()
        {
            return new DcmDataset { OriginalXfer = OriginalXfer, OriginalXferUid = OriginalXferUid };
        }

        /// <summary>The transfer syntax the dataset was read in.</summary>
        public E_TransferSyntax getOriginalXfer() { return OriginalXfer; }

        /// <summary>Reads a dataset alone (no preamble or meta header) in the given or detected syntax.</summary>
        public override OFCondition read(DcmInputStream inStream, E_TransferSyntax xfer = E_TransferSyntax.EXS_Unknown,
            E_GrpLenEncoding glenc = E_GrpLenEncoding.EGL_noChange, uint maxReadLength = 4096)
        {
            if (inStream == null)
                return OFCondition.EC_IllegalCall;
            Elements.Clear();
            return DcmParser.ReadDataset(inStream.GetBytes(), 0, this, xfer, false);
        }

        /// <summary>Copies the stored values of frames [frame, frame + count) into dest, packed as
        /// BitsAllocated/8 bytes per sample, masked to BitsStored and sign extended when
        /// PixelRepresentation is 1. size gives the room in dest and returns the bytes needed.
        /// Returns true on success; false when the pixel data is missing, compressed or dest is too small.
        /// levelInfo (may be null) gets the range, rescale and window of the copied frames.</summary>
        public bool getPixelData(IntPtr dest, ref uint size, uint frame, uint count, DcmPixelInfo levelInfo)
        {
            var pixels = PixelSource.Create(this, E_TransferSyntax.EXS_Unknown);
            if (pixels.Status != EI_Status.EIS_Normal)
                return false;
            return pixels.CopyRaw(dest, ref size, frame, count, levelInfo);
        }
    }

    /// <summary>The meta header, group 0002 (DCMTK's DcmMetaInfo).</summary>
    public class DcmMetaInfo : DcmItem
    {
        public DcmMetaInfo() : base(false) { }

        internal override DcmItem CreateEmpty() { return new DcmMetaInfo(); }
    }

    internal static class Charsets
    {
        public static readonly Encoding Default = Encoding.GetEncoding(28591);

        /// <summary>The .NET encoding of a Specific Character Set value (its last term wins).</summary>
        public static Encoding FromTerm(string terms)
        {
            string term = (terms ?? string.Empty).Split('\\')[(terms ?? string.Empty).Split('\\').Length - 1].Trim();
            int codePage;
            switch (term)
            {
                case "ISO_IR 192": return new UTF8Encoding(false);
                case "ISO_IR 100": case "ISO 2022 IR 100": codePage = 28591; break;
                case "ISO_IR 101": case "ISO 2022 IR 101": codePage = 28592; break;
                case "ISO_IR 109": case "ISO 2022 IR 109": codePage = 28593; break;
                case "ISO_IR 110": case "ISO 2022 IR 110": codePage = 28594; break;
                case "ISO_IR 144": case "ISO 2022 IR 144": codePage = 28595; break;
                case "ISO_IR 127": case "ISO 2022 IR 127": codePage = 28596; break;
                case "ISO_IR 126": case "ISO 2022 IR 126": codePage = 28597; break;
                case "ISO_IR 138": case "ISO 2022 IR 138": codePage = 28598; break;
                case "ISO_IR 148": case "ISO 2022 IR 148": codePage = 28599; break;
                case "ISO_IR 166": case "ISO 2022 IR 166": codePage = 874; break;
                case "GB18030": codePage = 54936; break;
                case "GBK": codePage = 936; break;
                default: return Default;
            }
            try
            {
                return Encoding.GetEncoding(codePage);
            }
            catch (Exception)
            {
                return Default;
            }
        }
    }
}
