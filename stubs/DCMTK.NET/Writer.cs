// Stand-in for DCMTK.NET (the .NET wrapper of the DICOM toolkit DCMTK): encoding items to bytes.
// Implicit or explicit VR little endian; sequences and items of explicit or undefined length; group
// lengths recalculated; encapsulated pixel data written as its fragments.
using System;
using System.Collections.Generic;
using System.IO;

namespace DCMTK.NET
{
    /// <summary>
    /// Encodes items as little endian bytes, in implicit or explicit VR, into a Stream:
    /// WriteItemContent walks an item's elements in stored order and hands each to WriteElement,
    /// and sequences recurse through WriteItem, which buffers an item in a MemoryStream to learn
    /// its length unless lengths are undefined. A group length element is recalculated or dropped
    /// only where the item already holds one; with EGL_withGL this stub adds none to groups that
    /// lack it, unlike DCMTK, which inserts them.
    /// </summary>
    internal static class DcmWriter
    {
        private const uint Undefined = 0xFFFFFFFF;

        /// <summary>Encodes the elements of an item (no item header).</summary>
        public static void WriteItemContent(Stream output, DcmItem item, bool isExplicit, E_EncodingType enctype, E_GrpLenEncoding glenc)
        {
            var elements = new List<DcmElement>(item.Elements.Values);
            bool recalc = glenc == E_GrpLenEncoding.EGL_recalcGL || glenc == E_GrpLenEncoding.EGL_withGL;
            for (int i = 0; i < elements.Count; i++)
            {
                var e = elements[i];
                if (e.Tag.Element == 0 && glenc == E_GrpLenEncoding.EGL_withoutGL)
                    continue;
                if (e.Tag.Element == 0 && recalc)
                {
                    // Group length: the encoded size of the rest of this group.
                    long groupSize = 0;
                    using (var counter = new MemoryStream())
                    {
                        for (int j = i + 1; j < elements.Count && elements[j].Tag.Group == e.Tag.Group; j++)
                            WriteElement(counter, elements[j], isExplicit, enctype, glenc);
                        groupSize = counter.Length;
                    }
                    var gl = new DcmElement(new DcmTag(e.Tag.ValueI, "UL"), "UL");
                    gl.Value = BitConverter.GetBytes((uint)groupSize);
                    WriteElement(output, gl, isExplicit, enctype, glenc);
                    continue;
                }
                WriteElement(output, e, isExplicit, enctype, glenc);
            }
        }

        public static void WriteElement(Stream output, DcmElement e, bool isExplicit, E_EncodingType enctype, E_GrpLenEncoding glenc)
        {
            var seq = e as DcmSequenceOfItems;
            if (seq != null)
            {
                byte[] body;
                using (var content = new MemoryStream())
                {
                    foreach (var item in seq.Items)
                        WriteItem(content, item, isExplicit, enctype, glenc);
                    body = content.ToArray();
                }
                bool undefined = enctype == E_EncodingType.EET_UndefinedLength;
                WriteHeader(output, e.Tag.ValueI, "SQ", undefined ? Undefined : (uint)body.Length, isExplicit);
                output.Write(body, 0, body.Length);
                if (undefined)
                    WriteHeaderOnly(output, 0xFFFEE0DD, 0);
                return;
            }
            if (e.Fragments != null)
            {
                WriteHeader(output, e.Tag.ValueI, e.VR == "OW" ? "OW" : "OB", Undefined, isExplicit);
                foreach (var fragment in e.Fragments)
                {
                    WriteHeaderOnly(output, 0xFFFEE000, (uint)(fragment.Length + (fragment.Length & 1)));
                    output.Write(fragment, 0, fragment.Length);
                    if ((fragment.Length & 1) != 0)
                        output.WriteByte(0);
                }
                WriteHeaderOnly(output, 0xFFFEE0DD, 0);
                return;
            }
            byte[] value = e.Value ?? new byte[0];
            int length = value.Length + (value.Length & 1);
            string vr = e.VR;
            if (isExplicit && !VRs.HasLongLength(vr) && length > 0xFFFF)
                vr = "UN";
            WriteHeader(output, e.Tag.ValueI, vr, (uint)length, isExplicit);
            output.Write(value, 0, value.Length);
            if ((value.Length & 1) != 0)
                output.WriteByte(VRs.PadByte(vr));
        }

        private static void WriteItem(Stream output, DcmItem item, bool isExplicit, E_EncodingType enctype, E_GrpLenEncoding glenc)
        {
            if (enctype == E_EncodingType.EET_UndefinedLength)
            {
                WriteHeaderOnly(output, 0xFFFEE000, Undefined);
                WriteItemContent(output, item, isExplicit, enctype, glenc);
                WriteHeaderOnly(output, 0xFFFEE00D, 0);
                return;
            }
            using (var content = new MemoryStream())
            {
                WriteItemContent(content, item, isExplicit, enctype, glenc);
                WriteHeaderOnly(output, 0xFFFEE000, (uint)content.Length);
                content.Position = 0;
                content.CopyTo(output);
            }
        }

        private static void WriteHeaderOnly(Stream output, uint tag, uint length)
        {
            WriteU16(output, (ushort)(tag >> 16));
            WriteU16(output, (ushort)tag);
            WriteU32(output, length);
        }

        private static void WriteHeader(Stream output, uint tag, string vr, uint length, bool isExplicit)
        {
            WriteU16(output, (ushort)(tag >> 16));
            WriteU16(output, (ushort)tag);
            if (!isExplicit)
            {
                WriteU32(output, length);
                return;
            }
            if (!VRs.IsKnown(vr))
                vr = "UN";
            output.WriteByte((byte)vr[0]);
            output.WriteByte((byte)vr[1]);
            if (VRs.HasLongLength(vr))
            {
                WriteU16(output, 0);
                WriteU32(output, length);
            }
            else
            {
                WriteU16(output, (ushort)length);
            }
        }

        private static void WriteU16(Stream output, ushort v)
        {
            output.WriteByte((byte)v);
            output.WriteByte((byte)(v >> 8));
        }

        private static void WriteU32(Stream output, uint v)
        {
            WriteU16(output, (ushort)v);
            WriteU16(output, (ushort)(v >> 16));
        }

        /// <summary>Encoded size of a sequence's items.</summary>
        public static long SequenceValueLength(DcmSequenceOfItems seq, E_TransferSyntax xfer, E_EncodingType enctype)
        {
            using (var counter = new MemoryStream())
            {
                foreach (var item in seq.Items)
                    WriteItem(counter, item, Xfers.IsExplicit(xfer), enctype, E_GrpLenEncoding.EGL_noChange);
                return counter.Length;
            }
        }
    }
}
