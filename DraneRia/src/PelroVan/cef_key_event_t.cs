/*
 * Mirrors CEF's key event structure for marshalling, so field order and sizes must stay as
 * declared. The boolean-like fields are ints, and the character fields are 16-bit UTF-16 code
 * units.
 */
namespace PelroVan
{
    /// Structure representing keyboard event information.
    internal struct cef_key_event_t
    {
        public CefKeyEventType type;
        public CefEventFlags modifiers;
        public int windows_key_code;
        public int native_key_code;
        public int is_system_key;
        public ushort character;
        public ushort unmodified_character;
        public int focus_on_editable_field;
    }
}
