using System;

namespace pdfium
{
    /// <summary>
    /// One loaded page of a PdfDocument; Dispose (or the finalizer) closes it. The document it came
    /// from must stay open while the page is used.
    /// </summary>
    public class PdfPage : IDisposable
    {
        #region private members
        unsafe private fpdf_page_t__* _page;
        unsafe private fpdf_document_t__* _document;
        #endregion

        #region public functions
        unsafe internal PdfPage(fpdf_page_t__* page, fpdf_document_t__* document)
        {
            _page = page;
            _document = document;
        }

        unsafe private void free()
        {
            if (_page != null)
            {
                NativeMethods.FPDF_ClosePage(_page);
                _page = null;
            }
        }

        /// <summary>Page width in points (1/72 inch).</summary>
        unsafe public double GetWidth()
        {
            double ret = NativeMethods.FPDF_GetPageWidth(_page);

            GC.KeepAlive(this);

            return ret;
        }

        /// <summary>Page height in points (1/72 inch).</summary>
        unsafe public double GetHeight()
        {
            double ret = NativeMethods.FPDF_GetPageHeight(_page);

            GC.KeepAlive(this);

            return ret;
        }

        unsafe internal fpdf_page_t__* Handle => _page;
        #endregion

        #region IDisposable Members
        ~PdfPage()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            free();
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
