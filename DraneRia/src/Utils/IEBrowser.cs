using System;
using System.Reflection;
using System.Windows.Forms;

namespace DraneRia.Utils
{
	/// <summary>
	/// The Internet Explorer browser control with page zoom.
	/// </summary>
	public class IEBrowser : WebBrowser
	{
		private const int OLECMDID_OPTICAL_ZOOM = 63;
		private const int OLECMDEXECOPT_DONTPROMPTUSER = 2;

		/// <summary>
		/// Zooms the page to zoom percent (IWebBrowser2.ExecWB with OLECMDID_OPTICAL_ZOOM). Nothing
		/// happens before the control has its ActiveX instance.
		/// </summary>
		public void SetZoom(int zoom)
		{
			var browser = ActiveXInstance;
			if (browser == null)
				return;
			browser.GetType().InvokeMember("ExecWB", BindingFlags.InvokeMethod, null, browser,
				new object[] { OLECMDID_OPTICAL_ZOOM, OLECMDEXECOPT_DONTPROMPTUSER, zoom, IntPtr.Zero });
		}
	}
}
