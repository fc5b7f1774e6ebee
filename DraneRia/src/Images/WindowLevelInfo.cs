namespace DraneRia.Images
{
    /// <summary>
    /// The window (center and width) an image is shown with. In clamped mode (see
    /// DicomFileInfo.IsClampedMode) the window is shown as a range starting at the center.
    /// </summary>
    public class WindowLevelInfo
    {
        public WindowLevelInfo(float center, float width, bool clamped)
        {
            IsClamped = clamped;
            Init(center, width, false);
        }

        public float Center { get; private set; }
        public float Width { get; private set; }
        public bool IsClamped { get; private set; }

        /// <summary>
        /// Sets the window; with isShift the values are deltas added to the current window.
        /// </summary>
        public void Init(float center, float width, bool isShift)
        {
            Center = isShift ? Center + center : center;
            Width = isShift ? Width + width : width;
        }
    }
}
