/*
 * Wraps an already decoded GDI+ bitmap as a frozen WPF image for a structured-report source. The
 * image is built in the constructor, so the image-creation and bounds hooks are left empty.
 */
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Drawing.Imaging;
using System.Drawing;

namespace DraneRia.Images
{
    public class ViewerDatasetSR : ViewerDatasetSource
    {
        public ViewerDatasetSR(Bitmap bitmap, ViewerDicomFile file)
            : base(file)
        {
            int width = bitmap.Width, height = bitmap.Height;
            BitmapData bitsData = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
            // Stride times height gives the byte size of the locked buffer. BitmapSource.Create
            // copies those bytes into the new image, so the bits can be unlocked afterwards.
            _image = BitmapSource.Create(bitsData.Width, bitsData.Height, bitmap.HorizontalResolution, bitmap.VerticalResolution, PixelFormats.Bgr24, null, bitsData.Scan0, bitsData.Stride * bitsData.Height, bitsData.Stride);
            _image.Freeze();
            bitmap.UnlockBits(bitsData);
            Width = (int)_image.Width;
            Height = (int)_image.Height;
        }

        /// <summary>
        /// This stays empty because the image already exists once the constructor returns.
        /// </summary>
        protected override void CreateImage()
        {
        }
        protected override void InitBounds()
        {
        }
    }
}
