/*
 * Attached IsEnabled property that passes each WindowsFormsHost it is set on to one shared
 * MouseWheelMessageFilter. Setting it true tracks the host and false stops tracking, and the
 * filter is installed application-wide only while at least one host is tracked.
 */
using System.Windows;
using System.Windows.Forms;

namespace DraneRia.Utils
{
	/// <summary>
	/// Redirects mouse wheel messages to hosted forms controls that are not focused.
	/// </summary>
	public static class CaptureWheelWhenUnfocusedFormsBehavior
	{
		private static readonly MouseWheelMessageFilter MessageFilter = new MouseWheelMessageFilter();

		public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
			"IsEnabled",
			typeof(bool),
			typeof(CaptureWheelWhenUnfocusedFormsBehavior),
			new PropertyMetadata(false, OnIsEnabledChanged));

		public static bool GetIsEnabled(DependencyObject obj)
		{
			return (bool)obj.GetValue(IsEnabledProperty);
		}

		public static void SetIsEnabled(DependencyObject obj, bool value)
		{
			obj.SetValue(IsEnabledProperty, value);
		}

		private static void OnIsEnabledChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			MessageFilter.IsEnabledChanged(o, e);
		}
	}
}
