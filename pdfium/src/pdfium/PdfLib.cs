using System;

namespace pdfium
{
    public struct PdfLib
    {
        /// <summary>
        /// Starts the native library for the whole process; runs once before any document is
        /// loaded (the viewer's ViewerPdfSource.Init).
        /// </summary>
        public static void InitLibrary()
        {
            NativeMethods.FPDF_InitLibrary();
        }

        /// <summary>
        /// Tears down the native library for the whole process. Documents, pages and bitmaps
        /// created earlier must be disposed first.
        /// </summary>
        public static void FreeLibrary()
        {
            NativeMethods.FPDF_DestroyLibrary();
        }
    }
}
