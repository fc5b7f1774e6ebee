/*
 * Holds an image's identity, its source and an optional crop rectangle that the constructor reads
 * once from a trim file. The rectangle properties are set only there and stay zero unless the file
 * supplies them.
 */
using System;

using System.IO;

using DraneRia.DataAccess;

using DraneRia.ImageSource;

using DraneRia.Layout;






namespace DraneRia.ViewModels
{
    public class ImageElement
    {
        public ImageElement(long id, bool isDocument, DateTime createDate, FileType fileType,
             ViewerImageSource imageSource, string trimInfo)
        {
            Id = id;
            CreateDate = createDate;
            IsDocument = isDocument;
            FileType = fileType;
            ImageSource = imageSource;

            Trimming = false;


            // The trim file holds four 32-bit integers, X, Y, width and height, in the platform's
            // byte order; a missing path or file leaves Trimming false.
            if (!string.IsNullOrEmpty(trimInfo) && File.Exists(trimInfo))
            {
                FileStream fStream = null;
                try
                {
                    fStream = File.Open(trimInfo, FileMode.Open, FileAccess.Read);
                    var buffer = new byte[16];
                    // Only a read that returns all 16 bytes is used; a shorter one leaves every
                    // trim value at zero.
                    if (fStream.Read(buffer, 0, 16) == 16)
                    {
                        TrimX = BitConverter.ToInt32(buffer, 0);
                        TrimY = BitConverter.ToInt32(buffer, 4);
                        TrimWidth = BitConverter.ToInt32(buffer, 8);
                        TrimHeight = BitConverter.ToInt32(buffer, 12);

                        // Needs a non-negative origin and a positive size: X 10, Y 20, width 0
                        // keeps Trimming false, though the parsed values stay stored.
                        if (TrimX >= 0 && TrimY >= 0 && TrimWidth > 0 && TrimHeight > 0)
                        {
                            Trimming = true;

                        }
                    }

                }
                catch (Exception x)
                {
                    // The error is logged and not rethrown, so construction still succeeds without
                    // trimming.
                    AppManager.LogError("Trim file exception", x);
                }
                if (fStream != null) fStream.Dispose();
            }

        }
        public long Id { private set; get; }
        public bool IsDocument { private set; get; }
        public FileType FileType { private set; get; }
        public DateTime CreateDate { private set; get; }
        public ViewerImageSource ImageSource { private set; get; }

        public bool Trimming { get; private set; }
        public int TrimX { get; private set; }
        public int TrimY { get; private set; }
        public int TrimWidth { get; private set; }
        public int TrimHeight { get; private set; }


    }
}
