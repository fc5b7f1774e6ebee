/*
 * Drives the pdfium wrapper with a PDF built in memory. MakePdf writes a two-page file with its
 * own cross-reference table. The first test loads that file from unmanaged memory, checks both
 * page sizes, renders the first page and reads pixels back from the bitmap. The second test checks
 * the error code for a file that does not exist. The constructor initializes the library before
 * every test, because xUnit creates a new instance of the class for each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using pdfium;
using Xunit;

namespace DraneRia.Tests
{
    public class PdfiumTests
    {
        public PdfiumTests()
        {
            PdfLib.InitLibrary();
        }

        // Two pages: 200x100 pt with a blue rectangle at (50,25) 100x50, and 120x300 pt, empty.
        private static byte[] MakePdf()
        {
            // The stream fills a rectangle in RGB colour 0 0 1 at (50,25), 100 wide and 50 high.
            // Its /Length is the character count, which equals the byte count because the text is
            // ASCII.
            const string content = "0 0 1 rg 50 25 100 50 re f";
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Contents 5 0 R >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 120 300] >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                // Each object's offset is recorded before the object is written. For example, the
                // first object starts at 9, just after the 9-byte header "%PDF-1.4\n".
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            // startxref must give the byte where the xref keyword begins, so that offset is taken
            // before the table is appended.
            int xref = pdf.Length;
            // The table starts with object 0, the head of the free list, so it has one entry more
            // than there are objects (6 here). The trailer's /Size repeats that count, and each
            // offset is written as ten zero-padded digits.
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets)
                pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        [Fact]
        public void LoadsFromMemoryMeasuresAndRendersPages()
        {
            byte[] bytes = MakePdf();
            // The buffer is freed only in the finally block, after the document's using block has
            // ended, so the memory outlives the loaded document.
            IntPtr data = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, data, bytes.Length);
            try
            {
                using (var document = new PdfDocument())
                {
                    Assert.True(document.LoadMemory(data, bytes.Length));
                    Assert.Equal(2, document.GetPageCount());
                    using (PdfPage second = document.LoadPage(1))
                    {
                        Assert.Equal(120, second.GetWidth());
                        Assert.Equal(300, second.GetHeight());
                    }
                    using (PdfPage page = document.LoadPage(0))
                    {
                        Assert.Equal(200, page.GetWidth());
                        Assert.Equal(100, page.GetHeight());

                        // As the viewer renders (ViewerPdfUtils.GetPage): RGB rows, annotations + reversed byte order.
                        int width = 200, height = 100, stride = (width * 3 + 3) / 4 * 4;
                        // Each row is padded up to a multiple of 4 bytes. 200 pixels × 3 bytes =
                        // 600 bytes, already a multiple of 4, so the stride is 600; a width of 201
                        // would give (603+3)/4*4 = 604.
                        using (var bitmap = new PdfBitmap(width, height, IntPtr.Zero, stride))
                        {
                            IntPtr buffer = bitmap.Render(page, 0, 0, width, height, 0x11);
                            Func<int, int, string> pixel = (x, y) =>
                            {
                                // Pixel (x, y) starts y strides plus 3x bytes into the buffer. Its
                                // three bytes are read in order and compared as R,G,B.
                                int at = y * stride + x * 3;
                                return $"{Marshal.ReadByte(buffer, at)},{Marshal.ReadByte(buffer, at + 1)},{Marshal.ReadByte(buffer, at + 2)}";
                            };
                            // PDF y runs up from the bottom, but bitmap rows run down from the
                            // top. The rectangle covers x 50–150 and PDF y 25–75, so (100,50)
                            // falls inside it, (100,90) is row 90 = PDF y 10 below it, and (10,10)
                            // lies to its left.
                            Assert.Equal("0,0,255", pixel(100, 50));   // inside the rectangle (top-down rows)
                            Assert.Equal("255,255,255", pixel(10, 10)); // background
                            Assert.Equal("255,255,255", pixel(100, 90));
                        }
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(data);
            }
        }

        [Fact]
        public void MissingFileFailsWithFileError()
        {
            using (var document = new PdfDocument())
            {
                // A fresh GUID file name in the temp folder cannot exist, so loading fails and
                // sets the last error.
                Assert.False(document.LoadFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf")));
                Assert.Equal(2u, document.GetLastError()); // FPDF_ERR_FILE
            }
        }
    }
}
