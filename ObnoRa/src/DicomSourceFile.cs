using System;
using System.IO;
using System.Runtime.InteropServices;
using DCMTK.NET;

namespace ObnoRa.Source
{
    /// <summary>
    /// Reads a downloaded (encrypted) DICOM file with the DICOM toolkit and finds the rectangle of
    /// its image inside a dark border (TrimProcessor), which the viewer shows cropped.
    /// </summary>
    public static class DicomSourceFile
    {
        public static void Init()
        {
            Utility.DecodersRegister();
        }

        /// <summary>isTrimmed is false when the whole image is kept; a file the toolkit can't read throws.</summary>
        public static Rect GetTrimmedRect(string fileName, out bool isTrimmed)
        {
            isTrimmed = false;
            var size = 0;
            var data = Crypto.Instance.Decrypt(fileName, ref size);
            if (data == IntPtr.Zero)
                throw new InvalidDataException("Can't decrypt " + fileName);
            try
            {
                using (var input = new DcmInputBufferStream())
                using (var file = new DcmFileFormat())
                {
                    input.setBuffer(data, size);
                    input.setEos();
                    var condition = ((DcmObject)file).read(input, E_TransferSyntax.EXS_Unknown);
                    if (condition.bad())
                        throw new InvalidDataException("Wrong DICOM file " + fileName + " - " + condition.text());
                    using (var image = new DicomImage(file.getDataset(), E_TransferSyntax.EXS_Unknown))
                    {
                        var info = image.getInterData();
                        if (info == null)
                            throw new InvalidDataException("No image in " + fileName + " - " + image.getStatus());
                        return new TrimProcessor().Trim(info.Data, info.Width, info.Height, info, out isTrimmed);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(data);
            }
        }
    }
}
