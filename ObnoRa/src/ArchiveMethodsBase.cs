/*
 * Identifies an archive format from the first bytes of a stream. CheckSignature reads the head of
 * the stream and tests it against each entry of the signature table in turn, returning the first
 * match or NotSupported. Formats also keeps a second table that maps the same formats to Guids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObnoRa.Source
{
    public static class Formats
    {
        /// <summary>
        /// Each signature is compared at offset 0 of the stream, except Tar, whose bytes are
        /// compared starting at offset 257.
        /// </summary>
        internal static readonly Dictionary<ArchiveFormat, byte[]> InSignatureFormats = new Dictionary<ArchiveFormat, byte[]>()
        {
            {ArchiveFormat.SevenZip, new byte[]{ 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }},
            {ArchiveFormat.GZip, new byte[]{ 0x1F, 0x8B, 0x08}},
            {ArchiveFormat.Tar, new byte[]{ 0x75, 0x73, 0x74, 0x61, 0x72}},
            {ArchiveFormat.Zip, new byte[]{ 0x50, 0x4B, 0x03, 0x04 }},
            {ArchiveFormat.BZip2, new byte[]{0x42, 0x5A, 0x68}},
            {ArchiveFormat.XZ, new byte[]{0xFD, 0x37, 0x7A, 0x58, 0x5A}}
        };

        internal static readonly Dictionary<ArchiveFormat, Guid> FormatGuids = new Dictionary<ArchiveFormat, Guid>()
        {
            {ArchiveFormat.SevenZip, new Guid("23170f69-40c1-278a-1000-000110070000")},
            {ArchiveFormat.GZip, new Guid("23170f69-40c1-278a-1000-000110ef0000")},
            {ArchiveFormat.Tar, new Guid("23170f69-40c1-278a-1000-000110ee0000")},
            {ArchiveFormat.Zip, new Guid("23170f69-40c1-278a-1000-000110010000")},
            {ArchiveFormat.BZip2, new Guid("23170f69-40c1-278a-1000-000110020000")},
            {ArchiveFormat.XZ, new Guid("23170f69-40c1-278a-1000-0001100C0000")}
        };
    }
    internal static class FileChecker
    {
        /// <summary>
        /// Returns true only when every signature byte has a matching byte within the first testLen
        /// bytes of test. For example, a 3-byte signature with testLen 2 fails at i = 2, and a
        /// testLen of zero or less fails any non-empty signature.
        /// </summary>
        private static bool CheckByteSignature(byte[] test, int testLen, byte[] signature)
        {
            var len = signature.Length;
            for (int i = 0; i < len; ++i)
                if (i >= testLen || test[i] != signature[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Streams of 16 bytes or fewer are rejected even though every signature is shorter. The
        /// stream is left positioned after the bytes that were read (up to 262, as the tar
        /// signature sits at offset 257).
        /// </summary>
        public static ArchiveFormat CheckSignature(Stream stream)
        {
            if (stream.Length <= 16) return ArchiveFormat.NotSupported;
            // The buffer is sized to the furthest signature: tar's 5 bytes at offset 257 end at
            // byte 262.
            var signature = new byte[262];
            // Always reads from the start, whatever the caller's position. This needs a stream
            // that supports Seek and Length.
            stream.Seek(0, SeekOrigin.Begin);
            var read = stream.Read(signature, 0, signature.Length);
            // A single Read may return fewer bytes than requested, so only the count actually read
            // is passed on as the length that can be tested.
            if (read < 16) return ArchiveFormat.NotSupported;

            // For Tar the usable length becomes read - 257. A 200-byte stream gives -57, so Tar
            // can match only when at least 262 bytes were read.
            foreach (var format in Formats.InSignatureFormats.Keys)
                if (format == ArchiveFormat.Tar
                        ? CheckByteSignature(signature.Skip(257).ToArray(), read - 257, Formats.InSignatureFormats[format])
                        : CheckByteSignature(signature, read, Formats.InSignatureFormats[format]))
                    return format;
            return ArchiveFormat.NotSupported;
        }
    }
}
