/*
 * Mirrors CEF's cursor info structure for marshalling, so its fields must keep this order.
 */
namespace PelroVan
{
    internal struct cef_cursor_info_t
    {
        public cef_point_t hotspot;
        public float image_scale_factor;
        public unsafe void* buffer;
        public cef_size_t size;
    }
}
