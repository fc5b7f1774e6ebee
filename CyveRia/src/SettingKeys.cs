namespace CyveRia
{
    /// <summary>
    /// The dictation settings the editor adapters read; the host sets them.
    /// </summary>
    public static class SettingKeys
    {
        /// <summary>
        /// Field commands remove the brackets of the field they select.
        /// </summary>
        public static bool FieldCommandsRemoveSelectedFieldBrackets { get; set; }

        /// <summary>
        /// Bullets of inserted text are replaced by this, when not empty.
        /// </summary>
        public static string ReplaceBulletChar { get; set; }
    }
}
