/*
 * Wraps a native PDFium bitmap built over a caller-supplied pixel buffer. The constructor creates
 * it, Fill and Render draw into it, and Dispose destroys it once, leaving the handle null.
 */
using System;

namespace pdfium
{
    public class PdfBitmap : IDisposable
    {
        #region private members
        unsafe private fpdf_bitmap_t__* _bitmap;
        #endregion

        #region public functions
        unsafe public PdfBitmap(int width, int height, IntPtr data, int stride)
        {
            _bitmap = NativeMethods.FPDFBitmap_CreateEx(width, height, 2, (void*)data, stride);

            // KeepAlive holds this object reachable until the native call above has returned.
            GC.KeepAlive(this);
        }

        unsafe private void free()
        {
            // The null check, together with the reset below, turns a second Dispose call into a
            // no-op instead of a second destroy.
            if (_bitmap != null)
            {
                NativeMethods.FPDFBitmap_Destroy(_bitmap);
                _bitmap = null;
            }
        }

        unsafe public void Fill(uint color)
        {
            // Width and height are read back from the native bitmap, so the fill always covers the
            // whole of it.
            NativeMethods.FPDFBitmap_FillRect(_bitmap, 0, 0, NativeMethods.FPDFBitmap_GetWidth(_bitmap), NativeMethods.FPDFBitmap_GetHeight(_bitmap), color);

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Paints the page white into the rectangle (x, y, w, h) of the bitmap and renders it
        /// there with the given FPDF_* flags; returns the bitmap's buffer, valid until Dispose.
        /// </summary>
        unsafe public IntPtr Render(PdfPage page, int x, int y, int w, int h, int flags)
        {
            NativeMethods.FPDFBitmap_FillRect(_bitmap, x, y, w, h, 0xFFFFFFFF);
            NativeMethods.FPDF_RenderPageBitmap(_bitmap, page.Handle, x, y, w, h, 0, flags);
            IntPtr ret = (IntPtr)NativeMethods.FPDFBitmap_GetBuffer(_bitmap);

            GC.KeepAlive(page);
            GC.KeepAlive(this);

            return ret;
        }
        #endregion

        #region IDisposable Members
        protected virtual void Dispose(bool disposing)
        {
            // With disposing false nothing is released.
            if (disposing)
            {
                free();
            }
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        #endregion
    }
}
