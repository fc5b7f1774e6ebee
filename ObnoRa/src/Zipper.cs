/*
 * Detects an archive's format from its leading bytes and unpacks one entry from it, or packs one
 * stream into a new archive, over SharpZipLib. Decompress rewinds the input after detection and
 * picks a reader per format. Zip and tar walk their entries counting only files, while gzip and
 * bzip2 copy the whole stream. Every wrapper is built with IsStreamOwner false, so disposing it
 * leaves the caller's input and output open. Decompress turns any exception into a logged
 * DataError, while Compress lets exceptions reach the caller.
 */
using System.IO;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;

namespace ObnoRa.Source
{
    /// <summary>
    /// NotSupported is 0 and has no case in either switch, so it, SevenZip and XZ all end as
    /// UnsupportedFormat.
    /// </summary>
    public enum ArchiveFormat
    {
        NotSupported = 0,
        SevenZip,
        GZip,
        Tar,
        Zip,
        BZip2,
        XZ
    }

    public enum OperationResult
    {
        Success = 0,
        /// <summary>
        /// An alias: NoErrors and Success are the same value, so a successful result compares equal
        /// to either.
        /// </summary>
        NoErrors = Success,
        UnsupportedFormat,
        DataError
    }

    public enum CompressionLevel
    {
        /// <summary>
        /// Passed straight as the zip and gzip deflate level, from 0 to 9; None stores the data
        /// without compressing it.
        /// </summary>
        None = 0,
        Fast = 1,
        Normal = 5,
        Maximum = 9
    }

    /// <summary>
    /// Packs and unpacks the archives the cloud sends and the provider uploads, over SharpZipLib
    /// (zip, gzip, bzip2, tar; 7z and xz are reported unsupported, so such files stay as they came).
    /// </summary>
    public class Zipper
    {
        /// <summary>Unpacks the entry at index (the stream itself for gzip/bzip2) into output.</summary>
        public OperationResult Decompress(Stream input, Stream output, int index)
        {
            var format = FileChecker.CheckSignature(input);
            // The detection reads from the input, so the stream is put back at its start for the
            // reader; the input must therefore be seekable.
            input.Seek(0, SeekOrigin.Begin);
            try
            {
                switch (format)
                {
                    case ArchiveFormat.GZip:
                        using (var gz = new GZipInputStream(input) { IsStreamOwner = false })
                            gz.CopyTo(output);
                        return OperationResult.Success;
                    case ArchiveFormat.BZip2:
                        using (var bz = new BZip2InputStream(input) { IsStreamOwner = false })
                            bz.CopyTo(output);
                        return OperationResult.Success;
                    case ArchiveFormat.Zip:
                        using (var zip = new ZipInputStream(input) { IsStreamOwner = false })
                        {
                            var i = 0;
                            for (var entry = zip.GetNextEntry(); entry != null; entry = zip.GetNextEntry())
                            {
                                if (!entry.IsFile || i++ != index)
                                    continue;
                                zip.CopyTo(output);
                                return OperationResult.Success;
                            }
                        }
                        // The archive ended before the index was reached, which is also the result
                        // for any negative index.
                        return OperationResult.DataError;
                    case ArchiveFormat.Tar:
                        using (var tar = new TarInputStream(input, System.Text.Encoding.UTF8) { IsStreamOwner = false })
                        {
                            var i = 0;
                            for (var entry = tar.GetNextEntry(); entry != null; entry = tar.GetNextEntry())
                            {
                                // Directories are skipped and take no index, the same way as in
                                // the zip case.
                                if (entry.IsDirectory || i++ != index)
                                    continue;
                                tar.CopyEntryContents(output);
                                return OperationResult.Success;
                            }
                        }
                        return OperationResult.DataError;
                    default:
                        return OperationResult.UnsupportedFormat;
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogError("Decompress " + format, ex);
                return OperationResult.DataError;
            }
        }

        /// <summary>Packs input into output as one archive entry named name.</summary>
        public OperationResult Compress(Stream output, Stream input, string name, ArchiveFormat format, CompressionLevel level)
        {
            switch (format)
            {
                case ArchiveFormat.BZip2:
                    // The second argument is the bzip2 block size, fixed at 9, so level has no
                    // effect on this format; disposing the stream writes the end of the compressed
                    // data.
                    using (var bz = new BZip2OutputStream(output, 9) { IsStreamOwner = false })
                        input.CopyTo(bz);
                    return OperationResult.Success;
                case ArchiveFormat.GZip:
                    using (var gz = new GZipOutputStream(output) { IsStreamOwner = false })
                    {
                        gz.SetLevel((int)level);
                        input.CopyTo(gz);
                    }
                    return OperationResult.Success;
                case ArchiveFormat.Zip:
                    using (var zip = new ZipOutputStream(output) { IsStreamOwner = false })
                    {
                        zip.SetLevel((int)level);
                        // name is stored only for zip; gzip and bzip2 output carries no entry
                        // name.
                        zip.PutNextEntry(new ZipEntry(name));
                        input.CopyTo(zip);
                        zip.CloseEntry();
                    }
                    return OperationResult.Success;
                default:
                    return OperationResult.UnsupportedFormat;
            }
        }
    }
}
