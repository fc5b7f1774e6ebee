namespace DraneRia.ViewModels
{
    /// <summary>
    /// Holds each tool's name as text. The fields are static readonly rather than const, so they
    /// cannot be used as switch case labels or attribute arguments.
    /// </summary>
    public static class ToolNameConstants
    {
        public static readonly string SplitSeries = "Split Series";
        public static readonly string SplitScreen = "Split Screen";
        public static readonly string WindowsLevel = "Window/Level";
        public static readonly string WindowsLevelPresets = "Window/Level Presets";
        public static readonly string BrightnessContrast = "Brightness/Contrast";
        /// <summary>
        /// The field name and its text differ: the stored value is "Image Overlays", so anything
        /// comparing text sees that string.
        /// </summary>
        public static readonly string TileTextSwitcher = "Image Overlays";
        public static readonly string ToolPresets = "Tool Presets";
        public static readonly string HangingProtocols = "Hanging Protocols";
        public static readonly string StackSlider = "Stacking Sensitivity";
        public static readonly string ShowAnnotations = "Show or Hide Annotations";
    }
}
