using PelroVan;

namespace DraneRia.Utils
{
	/// <summary>
	/// The viewer's CEF application handler: one for the browser process (Initialize) and one for a
	/// CEF subprocess started with --type (RunWeb), which renders pages.
	/// </summary>
	public class WebApp : CefApp
	{
		public WebApp(bool isSubprocess)
		{
			IsSubprocess = isSubprocess;
		}

		public bool IsSubprocess { get; private set; }
	}
}
