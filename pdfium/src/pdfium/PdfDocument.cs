using System;

namespace pdfium
{
    /// <summary>
    /// Wraps one native PDFium document handle; Dispose closes it.
    /// </summary>
    public class PdfDocument : IDisposable
    {
        #region private members
        unsafe private fpdf_document_t__* _document = null;
        #endregion

        #region private functions
        unsafe private void free()
        {
            if (_document != null)
            {
                NativeMethods.FPDF_CloseDocument(_document);
                _document = null;
            }
        }
        #endregion

        #region public functions
        public PdfDocument()
        {
        }

        /// <summary>
        /// Opens a PDF held in memory. PDFium reads from data for as long as the document is open,
        /// so the memory must stay valid and unmoved until Dispose. False on failure; GetLastError
        /// tells why.
        /// </summary>
        unsafe public bool LoadMemory(IntPtr data, int size)
        {
            _document = NativeMethods.FPDF_LoadMemDocument((void*)data, size, null);

            GC.KeepAlive(this);

            return _document != null;
        }

        /// <summary>
        /// Opens a PDF file. False on failure; GetLastError tells why.
        /// </summary>
        unsafe public bool LoadFile(string fileName)
        {
            _document = NativeMethods.FPDF_LoadDocument(fileName, null);

            GC.KeepAlive(this);

            return _document != null;
        }

        public uint GetLastError()
        {
            uint ret = NativeMethods.FPDF_GetLastError();

            GC.KeepAlive(this);

            return ret;
        }
        
        unsafe public int GetPageCount()
        {
            // The handle is passed as stored; this method does not check it for null first.
            int ret = NativeMethods.FPDF_GetPageCount(_document);

            GC.KeepAlive(this);

            return ret;
        }

        /// <summary>
        /// Returns null when the native load fails, so callers must check before use. The page is
        /// given the raw document handle, so the document must not be disposed while any page from
        /// it is in use.
        /// </summary>
        unsafe public PdfPage LoadPage(int index)
        {
            fpdf_page_t__* page = NativeMethods.FPDF_LoadPage(_document, index);

            // Keeps this object reachable until the native call has returned.
            GC.KeepAlive(this);

            return page == null? null : new PdfPage(page, _document);
        }
        #endregion

        #region IDisposable Members
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                free();
            }
        }

        public void Dispose()
        {
            // Dispose(true) runs before SuppressFinalize, so a derived class that adds a finalizer
            // still gets its cleanup.
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        #endregion
    }
}
