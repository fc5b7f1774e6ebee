using System.Windows;

namespace DraneRia.Utils
{
    /// <summary>
    /// Capture mouse wheel events if mouse is hovered over the element
    /// even when the element doesn't have the keyboard focus.
    /// </summary>
    public static class CaptureWheelWhenUnfocusedWpfBehavior
    {
        #region IsEnabled Dependency Property Implementation
        /// <summary>
        /// Gets the value of the IsEnabled DependencyProperty.
        /// This property determines if mouse wheel events should be captured
        /// even when the element does not have the keyboard focus.
        /// The default value is False.
        /// </summary>
        public static bool GetIsEnabled(DependencyObject obj)
        {
            // The unboxing cast holds because the property is registered as bool with a default of
            // false. An element that never set it returns false.
            return (bool)obj.GetValue(IsEnabledProperty);
        }

        /// <summary> 
        /// Sets the value of the IsEnabled dependency property.
        /// This property determines if mouse wheel events should be captured
        /// even when the element does not have the keyboard focus.
        /// The default value is False.
        /// </summary>
        public static void SetIsEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(IsEnabledProperty, value);
        }

        /// <summary>
        /// Registers the IsEnabled DependencyProperty for the CaptureWheelWhenUnfocusedWpfBehavior
        /// with the Windows Presentation Foundation property system.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled",
                typeof(bool),
                typeof(CaptureWheelWhenUnfocusedWpfBehavior),
                new PropertyMetadata(false, OnIsEnabledChanged));

        /// <summary>
        /// Handles changes to the IsEnabled DependencyProperty.  
        /// Passes the change on to the mouse wheel message filter.
        /// </summary>
        private static void OnIsEnabledChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // The property system calls this only when the value actually changes. Setting the
            // same value again never reaches the filter.
            MessageFilter.IsEnabledChanged(o, e);
        }
        #endregion

        /// <summary>
        /// A single filter is shared by every element that enables the property. Static
        /// initialization finishes before any property change can reach OnIsEnabledChanged.
        /// </summary>
        private static readonly MouseWheelMessageFilter MessageFilter = new MouseWheelMessageFilter();
    }
}
