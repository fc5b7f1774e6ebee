/*
 * Mirrors CEF's screen info structure; rect covers the whole display and available_rect the usable
 * area. is_monochrome is an int holding 0 or 1.
 */
namespace PelroVan
{
    /// <summary>
    /// Информация об экране.
    /// </summary>
    unsafe internal struct cef_screen_info_t
    {
        public float device_scale_factor;
        public int depth;
        public int depth_per_component;
        public int is_monochrome;
        public cef_rect_t rect;
        public cef_rect_t available_rect;
    }
}
