/*
 * Mirrors CEF's URL parts structure, with one cef_string_t for each component, so field order must
 * match the native layout. The port is held as a string, not as a number.
 */
namespace PelroVan
{
    /// <summary>
    /// Отделимые узнанные компоненты Url
    /// </summary>
    internal struct cef_urlparts_t
    {
        public cef_string_t spec;
        public cef_string_t scheme;
        public cef_string_t username;
        public cef_string_t password;
        public cef_string_t host;
        public cef_string_t port;
        public cef_string_t origin;
        public cef_string_t path;
        public cef_string_t query;
        public cef_string_t fragment;
    }
}
