using System.Runtime.InteropServices;

// Native PDFium handle types, as the C++/CLI wrapper saw them (opaque; only pointers are used).
internal struct fpdf_document_t__ { }
internal struct fpdf_page_t__ { }
internal struct fpdf_bitmap_t__ { }

/// <summary>
/// The entry points of native PDFium (pdfium_native.dll on Windows, libpdfium_native.so elsewhere: the
/// package's files renamed, as this assembly is pdfium.dll) that the
/// wrapper calls. C's unsigned long (FPDF_GetLastError, FPDF_DWORD colours) is 32 bits on Windows
/// and 64 bits on Linux; the values PDFium uses fit in 32 bits, so uint is used on both.
/// </summary>
internal static unsafe class NativeMethods
{
    private const string Lib = "pdfium_native";

    [DllImport(Lib)] public static extern void FPDF_InitLibrary();
    [DllImport(Lib)] public static extern void FPDF_DestroyLibrary();
    [DllImport(Lib)] public static extern uint FPDF_GetLastError();

    [DllImport(Lib)] public static extern fpdf_document_t__* FPDF_LoadMemDocument(void* data_buf, int size, [MarshalAs(UnmanagedType.LPStr)] string password);
    [DllImport(Lib)] public static extern fpdf_document_t__* FPDF_LoadDocument([MarshalAs(UnmanagedType.LPStr)] string file_path, [MarshalAs(UnmanagedType.LPStr)] string password);
    [DllImport(Lib)] public static extern void FPDF_CloseDocument(fpdf_document_t__* document);
    [DllImport(Lib)] public static extern int FPDF_GetPageCount(fpdf_document_t__* document);

    [DllImport(Lib)] public static extern fpdf_page_t__* FPDF_LoadPage(fpdf_document_t__* document, int page_index);
    [DllImport(Lib)] public static extern void FPDF_ClosePage(fpdf_page_t__* page);
    [DllImport(Lib)] public static extern double FPDF_GetPageWidth(fpdf_page_t__* page);
    [DllImport(Lib)] public static extern double FPDF_GetPageHeight(fpdf_page_t__* page);
    [DllImport(Lib)] public static extern void FPDF_RenderPageBitmap(fpdf_bitmap_t__* bitmap, fpdf_page_t__* page, int start_x, int start_y, int size_x, int size_y, int rotate, int flags);

    [DllImport(Lib)] public static extern fpdf_bitmap_t__* FPDFBitmap_CreateEx(int width, int height, int format, void* first_scan, int stride);
    [DllImport(Lib)] public static extern void FPDFBitmap_Destroy(fpdf_bitmap_t__* bitmap);
    [DllImport(Lib)] public static extern int FPDFBitmap_FillRect(fpdf_bitmap_t__* bitmap, int left, int top, int width, int height, uint color);
    [DllImport(Lib)] public static extern int FPDFBitmap_GetWidth(fpdf_bitmap_t__* bitmap);
    [DllImport(Lib)] public static extern int FPDFBitmap_GetHeight(fpdf_bitmap_t__* bitmap);
    [DllImport(Lib)] public static extern void* FPDFBitmap_GetBuffer(fpdf_bitmap_t__* bitmap);
}
