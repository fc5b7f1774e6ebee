// Stand-in for DCMTK.NET (the .NET wrapper of the DICOM toolkit DCMTK): reading DICOM Part 10 data.
// Preamble and meta header, implicit and explicit VR little endian (and deflated explicit), sequences and
// items of defined and undefined length, encapsulated pixel data kept as fragments.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DCMTK.NET
{
    /// <summary>Transfer syntax UIDs and what they mean for reading and writing.</summary>
    internal static class Xfers
    {
        public const string ImplicitLE = "1.2.840.10008.1.2";
        public const string ExplicitLE = "1.2.840.10008.1.2.1";
        public const string DeflatedLE = "1.2.840.10008.1.2.1.99";
        public const string ExplicitBE = "1.2.840.10008.1.2.2";

        public static E_TransferSyntax FromUid(string uid)
        {
            switch ((uid ?? string.Empty).Trim('\0', ' '))
            {
                case ImplicitLE: return E_TransferSyntax.EXS_LittleEndianImplicit;
                case ExplicitLE: return E_TransferSyntax.EXS_LittleEndianExplicit;
                case DeflatedLE: return E_TransferSyntax.EXS_DeflatedLittleEndianExplicit;
                case ExplicitBE: return E_TransferSyntax.EXS_BigEndianExplicit;
                case "1.2.840.10008.1.2.4.50": return E_TransferSyntax.EXS_JPEGProcess1;
                case "1.2.840.10008.1.2.4.51": return E_TransferSyntax.EXS_JPEGProcess2_4;
                case "1.2.840.10008.1.2.4.57": return E_TransferSyntax.EXS_JPEGProcess14;
                case "1.2.840.10008.1.2.4.70": return E_TransferSyntax.EXS_JPEGProcess14SV1;
                case "1.2.840.10008.1.2.4.80": return E_TransferSyntax.EXS_JPEGLSLossless;
                case "1.2.840.10008.1.2.4.81": return E_TransferSyntax.EXS_JPEGLSLossy;
                case "1.2.840.10008.1.2.4.90": return E_TransferSyntax.EXS_JPEG2000LosslessOnly;
                case "1.2.840.10008.1.2.4.91": return E_TransferSyntax.EXS_JPEG2000;
                case "1.2.840.10008.1.2.4.100": return E_TransferSyntax.EXS_MPEG2MainProfileAtMainLevel;
                case "1.2.840.10008.1.2.5": return E_TransferSyntax.EXS_RLELossless;
                case "": return E_TransferSyntax.EXS_Unknown;
            }
            return E_TransferSyntax.EXS_Encapsulated;
        }

        public static string ToUid(E_TransferSyntax xfer)
        {
            switch (xfer)
            {
                case E_TransferSyntax.EXS_LittleEndianImplicit: return ImplicitLE;
                case E_TransferSyntax.EXS_LittleEndianExplicit: return ExplicitLE;
                case E_TransferSyntax.EXS_DeflatedLittleEndianExplicit: return DeflatedLE;
                case E_TransferSyntax.EXS_BigEndianExplicit: return ExplicitBE;
                case E_TransferSyntax.EXS_JPEGProcess1: return "1.2.840.10008.1.2.4.50";
                case E_TransferSyntax.EXS_JPEGProcess2_4: return "1.2.840.10008.1.2.4.51";
                case E_TransferSyntax.EXS_JPEGProcess14: return "1.2.840.10008.1.2.4.57";
                case E_TransferSyntax.EXS_JPEGProcess14SV1: return "1.2.840.10008.1.2.4.70";
                case E_TransferSyntax.EXS_JPEGLSLossless: return "1.2.840.10008.1.2.4.80";
                case E_TransferSyntax.EXS_JPEGLSLossy: return "1.2.840.10008.1.2.4.81";
                case E_TransferSyntax.EXS_JPEG2000LosslessOnly: return "1.2.840.10008.1.2.4.90";
                case E_TransferSyntax.EXS_JPEG2000: return "1.2.840.10008.1.2.4.91";
                case E_TransferSyntax.EXS_MPEG2MainProfileAtMainLevel: return "1.2.840.10008.1.2.4.100";
                case E_TransferSyntax.EXS_RLELossless: return "1.2.840.10008.1.2.5";
            }
            return null;
        }

        public static bool IsExplicit(E_TransferSyntax xfer)
        {
            return xfer != E_TransferSyntax.EXS_LittleEndianImplicit && xfer != E_TransferSyntax.EXS_BigEndianImplicit;
        }

        /// <summary>Syntaxes whose pixel data is compressed (encapsulated).</summary>
        public static bool IsEncapsulated(E_TransferSyntax xfer)
        {
            switch (xfer)
            {
                case E_TransferSyntax.EXS_Unknown:
                case E_TransferSyntax.EXS_LittleEndianImplicit:
                case E_TransferSyntax.EXS_BigEndianImplicit:
                case E_TransferSyntax.EXS_LittleEndianExplicit:
                case E_TransferSyntax.EXS_BigEndianExplicit:
                case E_TransferSyntax.EXS_DeflatedLittleEndianExplicit:
                    return false;
            }
            return true;
        }
    }

    internal sealed class DcmParseException : Exception
    {
        public readonly OFCondition Condition;

        public DcmParseException(OFCondition condition) : base(condition.text())
        {
            Condition = condition;
        }
    }

    /// <summary>Reads elements from bytes into items.</summary>
    internal sealed class DcmParser
    {
        private const uint ItemTag = 0xFFFEE000;
        private const uint ItemDelimiter = 0xFFFEE00D;
        private const uint SequenceDelimiter = 0xFFFEE0DD;
        private const uint PixelDataTag = 0x7FE00010;
        private const uint Undefined = 0xFFFFFFFF;

        private readonly ByteSource _src;
        private readonly bool _allowCutPixelData;
        private long _pos;
        private Encoding _charset = Charsets.Default;

        private DcmParser(ByteSource src, bool allowCutPixelData)
        {
            _src = src;
            _allowCutPixelData = allowCutPixelData;
        }

        /// <summary>Reads a whole file: preamble and meta header when present, then the dataset.
        /// With allowCutPixelData a buffer that ends inside the top level pixel data still reads
        /// (the value holds the bytes there are); any other early end is an error.</summary>
        public static OFCondition ReadFile(ByteSource src, DcmMetaInfo meta, DcmDataset dataset, E_TransferSyntax xfer, bool allowCutPixelData)
        {
            meta.Elements.Clear();
            dataset.Elements.Clear();
            var parser = new DcmParser(src, allowCutPixelData);
            try
            {
                long start = 0;
                if (src.Length >= 132 && src[128] == 'D' && src[129] == 'I' && src[130] == 'C' && src[131] == 'M')
                    start = 132;
                parser._pos = start;
                // The meta header, always explicit VR little endian, is every leading group 0002 element.
                if (parser.Remaining >= 8 && src.U16(parser._pos) == 0x0002)
                {
                    bool metaExplicit = LooksExplicit(src, parser._pos);
                    long metaStart = parser._pos;
                    parser.ReadItemContent(meta, src.Length, metaExplicit, false, true, true);
                    // The group length tells where the meta header ends: a buffer ending before is cut short.
                    DcmElement groupLength;
                    if (meta.Elements.TryGetValue(0x00020000, out groupLength) && groupLength.Value != null && groupLength.Value.Length == 4
                        && parser._pos < metaStart + 12 + BitConverter.ToUInt32(groupLength.Value, 0))
                        return OFCondition.EC_StreamNotifyClient;
                }
                else if (start == 132)
                {
                    return OFCondition.Error(28, "DICOM file meta information header missing");
                }
                string uid = null;
                DcmElement ts;
                if (meta.Elements.TryGetValue(0x00020010, out ts))
                    uid = ts.GetText();
                E_TransferSyntax dataXfer = !string.IsNullOrEmpty(uid) ? Xfers.FromUid(uid) : xfer;
                var result = parser.ReadDatasetAt(dataset, dataXfer, uid);
                if (result.good() && meta.Elements.Count == 0 && dataset.Elements.Count == 0)
                    return OFCondition.EC_StreamNotifyClient;
                return result;
            }
            catch (DcmParseException e)
            {
                return e.Condition;
            }
            catch (ArgumentOutOfRangeException)
            {
                return OFCondition.EC_StreamNotifyClient;
            }
            catch (IndexOutOfRangeException)
            {
                return OFCondition.EC_StreamNotifyClient;
            }
            catch (InvalidDataException)
            {
                return OFCondition.EC_CorruptedData;
            }
        }

        /// <summary>Reads a dataset with no meta header.</summary>
        public static OFCondition ReadDataset(ByteSource src, long start, DcmDataset dataset, E_TransferSyntax xfer, bool allowCutPixelData)
        {
            var parser = new DcmParser(src, allowCutPixelData) { _pos = start };
            try
            {
                return parser.ReadDatasetAt(dataset, xfer, null);
            }
            catch (DcmParseException e)
            {
                return e.Condition;
            }
            catch (ArgumentOutOfRangeException)
            {
                return OFCondition.EC_StreamNotifyClient;
            }
            catch (IndexOutOfRangeException)
            {
                return OFCondition.EC_StreamNotifyClient;
            }
            catch (InvalidDataException)
            {
                return OFCondition.EC_CorruptedData;
            }
        }

        private OFCondition ReadDatasetAt(DcmDataset dataset, E_TransferSyntax xfer, string uid)
        {
            // Explicit VR big endian data is refused here with EC_UnsupportedEncoding, unlike
            // DCMTK, which reads it and swaps the values to host byte order.
            if (xfer == E_TransferSyntax.EXS_BigEndianExplicit || xfer == E_TransferSyntax.EXS_BigEndianImplicit)
                return OFCondition.EC_UnsupportedEncoding;
            bool isExplicit = Remaining >= 6 ? LooksExplicit(_src, _pos) : Xfers.IsExplicit(xfer);
            if (xfer == E_TransferSyntax.EXS_Unknown)
                xfer = isExplicit ? E_TransferSyntax.EXS_LittleEndianExplicit : E_TransferSyntax.EXS_LittleEndianImplicit;
            dataset.OriginalXfer = xfer;
            dataset.OriginalXferUid = uid ?? Xfers.ToUid(xfer);
            if (xfer == E_TransferSyntax.EXS_DeflatedLittleEndianExplicit)
            {
                byte[] inflated;
                using (var input = new MemoryStream(_src.Copy(_pos, _src.Length - _pos)))
                using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    deflate.CopyTo(output);
                    inflated = output.ToArray();
                }
                var inner = new DcmParser(new ByteSource(inflated), _allowCutPixelData);
                inner.ReadItemContent(dataset, inflated.Length, true, false, true, false);
                return OFCondition.EC_Normal;
            }
            // The meta header names the syntax, but a dataset in the other VR encoding is still read
            // as it is, as the toolkit does.
            ReadItemContent(dataset, _src.Length, isExplicit, false, true, false);
            return OFCondition.EC_Normal;
        }

        private long Remaining { get { return _src.Length - _pos; } }

        /// <summary>True when the bytes at pos look like an explicit VR element header.</summary>
        private static bool LooksExplicit(ByteSource src, long pos)
        {
            if (src.Length - pos < 6)
                return false;
            string vr = new string(new[] { (char)src[pos + 4], (char)src[pos + 5] });
            return VRs.IsKnown(vr);
        }

        private void Need(long count)
        {
            if (Remaining < count)
                throw new DcmParseException(OFCondition.EC_StreamNotifyClient);
        }

        /// <summary>Reads elements into item until end, an item delimiter (undefinedLength) or, for the
        /// meta header, the first element outside group 0002.</summary>
        private void ReadItemContent(DcmItem item, long end, bool isExplicit, bool undefinedLength, bool topLevel, bool metaOnly)
        {
            while (_pos < end)
            {
                if (end - _pos < 8 && !undefinedLength)
                {
                    // Zero padding shorter than an element header ends the dataset; anything else is a
                    // buffer cut short.
                    bool zeros = true;
                    for (long i = _pos; i < end; i++)
                        zeros &= _src[i] == 0;
                    if (topLevel && zeros)
                    {
                        _pos = end;
                        return;
                    }
                    throw new DcmParseException(OFCondition.EC_StreamNotifyClient);
                }
                Need(8);
                ushort group = _src.U16(_pos);
                ushort elem = _src.U16(_pos + 2);
                uint tag = ((uint)group << 16) | elem;
                if (metaOnly && group != 0x0002)
                    return;
                if (tag == ItemDelimiter)
                {
                    _pos += 8;
                    if (undefinedLength)
                        return;
                    continue;
                }
                if (tag == SequenceDelimiter || tag == ItemTag || group == 0x0000)
                    throw new DcmParseException(OFCondition.Error(6, "Corrupted data: unexpected delimiter " + new DcmTagKey(tag)));
                if (group == 0xFFFC && elem == 0xFFFC && topLevel)
                {
                    // Dataset trailing padding: ends the dataset.
                    _pos = end;
                    return;
                }

                string vr;
                uint length;
                if (isExplicit)
                {
                    vr = new string(new[] { (char)_src[_pos + 4], (char)_src[_pos + 5] });
                    if (!VRs.IsKnown(vr))
                    {
                        // Not an explicit VR header: the toolkit falls back to the dictionary.
                        vr = DCMTK.Tags.GetVR(tag);
                        length = _src.U32(_pos + 4);
                        _pos += 8;
                    }
                    else if (VRs.HasLongLength(vr))
                    {
                        Need(12);
                        length = _src.U32(_pos + 8);
                        _pos += 12;
                    }
                    else
                    {
                        length = _src.U16(_pos + 6);
                        _pos += 8;
                    }
                }
                else
                {
                    vr = DCMTK.Tags.GetVR(tag);
                    length = _src.U32(_pos + 4);
                    _pos += 8;
                }

                DcmElement element;
                if (vr == "SQ" || (length == Undefined && tag != PixelDataTag))
                {
                    var seq = new DcmSequenceOfItems(new DcmTag(tag, "SQ"));
                    // Items of an undefined length UN element are implicit VR little endian.
                    bool itemsExplicit = isExplicit && vr != "UN";
                    ReadSequence(seq, length, itemsExplicit);
                    element = seq;
                }
                else if (length == Undefined)
                {
                    element = new DcmElement(new DcmTag(tag, vr == "UN" ? "OB" : vr), vr == "UN" ? "OB" : vr);
                    ReadFragments(element);
                }
                else
                {
                    element = new DcmElement(new DcmTag(tag, vr), vr);
                    if (length > Remaining || (!undefinedLength && _pos + length > end))
                    {
                        if (_allowCutPixelData && topLevel && tag == PixelDataTag)
                            length = (uint)Math.Min(Remaining, end - _pos);
                        else
                            throw new DcmParseException(OFCondition.EC_StreamNotifyClient);
                    }
                    element.Value = _src.Copy(_pos, length);
                    _pos += length;
                }
                element.Charset = _charset;
                item.Elements[tag] = element;
                element.Parent = item;
                if (tag == 0x00080005)
                    _charset = Charsets.FromTerm(element.GetText());
            }
            if (undefinedLength)
                throw new DcmParseException(OFCondition.EC_StreamNotifyClient);
        }

        private void ReadSequence(DcmSequenceOfItems seq, uint length, bool isExplicit)
        {
            long end = length == Undefined ? _src.Length : _pos + length;
            if (length != Undefined && end > _src.Length)
                throw new DcmParseException(OFCondition.EC_StreamNotifyClient);
            while (_pos < end)
            {
                Need(8);
                uint tag = ((uint)_src.U16(_pos) << 16) | _src.U16(_pos + 2);
                uint itemLength = _src.U32(_pos + 4);
                _pos += 8;
                if (tag == SequenceDelimiter)
                {
                    if (length == Undefined)
                        return;
                    continue;
                }
                if (tag != ItemTag)
                    throw new DcmParseException(OFCondition.Error(6, "Corrupted data: item expected in sequence " + seq.Tag));
                var item = new DcmItem();
                if (itemLength == Undefined)
                {
                    ReadItemContent(item, _src.Length, isExplicit, true, false, false);
                }
                else
                {
                    long itemEnd = _pos + itemLength;
                    if (itemEnd > _src.Length)
                        throw new DcmParseException(OFCondition.EC_StreamNotifyClient);
                    ReadItemContent(item, itemEnd, isExplicit, false, false, false);
                    _pos = itemEnd;
                }
                seq.Items.Add(item);
                item.Parent = seq;
            }
            if (length == Undefined)
                throw new DcmParseException(OFCondition.EC_StreamNotifyClient);
        }

        /// <summary>Encapsulated pixel data: items (offset table, then fragments) up to the sequence delimiter.</summary>
        private void ReadFragments(DcmElement element)
        {
            element.Fragments = new System.Collections.Generic.List<byte[]>();
            while (true)
            {
                if (Remaining < 8 && _allowCutPixelData)
                    return;
                Need(8);
                uint tag = ((uint)_src.U16(_pos) << 16) | _src.U16(_pos + 2);
                uint length = _src.U32(_pos + 4);
                _pos += 8;
                if (tag == SequenceDelimiter)
                    return;
                if (tag != ItemTag || length == Undefined)
                    throw new DcmParseException(OFCondition.Error(6, "Corrupted data: pixel item expected"));
                if (length > Remaining)
                {
                    if (_allowCutPixelData)
                    {
                        _pos = _src.Length;
                        return;
                    }
                    throw new DcmParseException(OFCondition.EC_StreamNotifyClient);
                }
                element.Fragments.Add(_src.Copy(_pos, length));
                _pos += length;
            }
        }
    }
}
