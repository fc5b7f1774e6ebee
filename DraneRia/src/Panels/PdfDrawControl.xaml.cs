/*
 * Renders a PDF supplied as a stream into bitmap pages and shows them through ImagesControl.
 * LoadFromStream buffers the whole stream, converts it with ViewerPdfUtils and publishes the pages
 * through Images, which stays null until the first load.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneRia.ImageSource;

namespace DraneRia.Panels
{
    /// <summary>
    /// Interaction logic for PdfDrawControl.xaml
    /// </summary>
    public partial class DrawControl : UserControl
    {
        private ObservableCollection<PdfPage> _images;

        public DrawControl()
        {
            InitializeComponent();
        }

        public ObservableCollection<PdfPage> Images
        {
            get { return _images; }
        }

        public void Clear()
        {
            // Only detaches the view; Images still holds the previously loaded pages.
            ImagesControl.ItemsSource = null;
        }

        public void LoadFromStream(Stream stream)
        {
            const int size = 16384;
            byte[] buffer = new byte[size];
            using (MemoryStream memoryStream = new MemoryStream())
            {
                int count;
                // Reads in 16 KB chunks until Read returns 0, because ViewerPdfUtils takes the
                // whole document as a single byte array.
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    memoryStream.Write(buffer, 0, count);
                }

                _images = new ObservableCollection<PdfPage>();

                // With a factor of 1, each page's Width and Height below equal the bitmap's pixel
                // size, so a 1240 by 1754 bitmap stays 1240 by 1754.
                float factor = 1;

                var list = ViewerPdfUtils.StreamToBitmapSource(memoryStream.ToArray(), factor);

                foreach (var bitmapSource in list)
                {
                    // Bitmaps with zero height are dropped, so Images can hold fewer entries than
                    // the renderer returned.
                    if (bitmapSource.Height > 0)
                    {
                        _images.Add(new PdfPage()
                        {
                            Source = bitmapSource,
                            Width = (int)(bitmapSource.PixelWidth / factor),
                            Height = (int)(bitmapSource.PixelHeight / factor)
                        });
                    }
                }

                ImagesControl.ItemsSource = _images;
            }
        }
    }
}
