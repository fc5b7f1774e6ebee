namespace PelroVan
{
    /// <summary>
    /// Information about a specific popup window.
    /// </summary>
    internal struct cef_popup_features_t
    {
        public int x;
        /// <summary>
        /// Each ...Set field is a nonzero flag showing whether the coordinate or size just before
        /// it was given.
        /// </summary>
        public int xSet;
        public int y;
        public int ySet;
        public int width;
        public int widthSet;
        public int height;
        public int heightSet;

        // The MenuBar is visible.
        public int menuBarVisible;

        // The Status is visible.
        public int statusBarVisible;

        // The ToolBar is visible.
        public int toolBarVisible;

        // The ScrollBars are visible.
        public int scrollbarsVisible;
    };
}
