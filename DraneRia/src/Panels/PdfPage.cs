/*
 * Holds one rendered page image together with its pixel width and height.
 */
using System.Windows.Media.Imaging;

namespace DraneRia.Panels
{
    public class PdfPage
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public BitmapSource Source { get; set; }
    }
}
