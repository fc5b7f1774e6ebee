/*
 * Drives a CEF browser control as a BrowserWrapper. Initialize sets up the CEF runtime once per
 * process. The constructor hosts a CefWebBrowser and wires its load, query and key events, and
 * OpenPage loads a URL. Page script reaches the form through named queries that run on the UI
 * thread, while PrepareJavascript turns host calls into JavaScript call text. Script calls are
 * sent only once _isOpened is set, which happens a short delay after a page's first load end;
 * OpenPage clears it again.
 */
using PluginInterface;
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using PelroVan;
using DraneRia.Layout;

namespace DraneRia.Utils
{
	public class BrowserWrapperChromium : BrowserWrapper
	{
		private CefWebBrowser _browser;
		/// <summary>
		/// Set shortly after the current page's first load end; it gates every script call, and
		/// both IsOpened and IsInitialized return it.
		/// </summary>
		private bool _isOpened;
		/// <summary>
		/// Keeps repeated LoadEnd events for one page from scheduling more than one LoadComplete.
		/// </summary>
		private bool _loadScheduled;

		/// <summary>
		/// Process-wide flag, so the runtime is set up only once.
		/// </summary>
		private static bool _isInitialized;

		/// <summary>
		/// Entry point for CEF subprocesses. ExecuteProcess returns -1 in the browser process and
		/// the subprocess exit code otherwise. The WebApp here is built with true, while Initialize
		/// builds it with false.
		/// </summary>
		public static int RunWeb(string[] args)
		{
			var app = new WebApp(true);
			int exitCode = CefRuntime.ExecuteProcess(new CefMainArgs(args), app, IntPtr.Zero);
			return exitCode;
		}

		public BrowserWrapperChromium(System.Windows.Controls.Decorator parent, Window window, IBrowserForm form, string authHeader)
		{
			_form = form;
			_browser = new CefWebBrowser(authHeader);
			_browser.LoadEnd += LoadEnd;
			_browser.OnQuery += BrowserQuery;
			_browser.OnKey += BrowserKey;
			CreateHost(parent, _browser);
			// Moving the window notifies CEF that a move started, so CEF can update or dismiss its
			// popups.
			window.LocationChanged += WindowLocationChanged;
		}

		private void WindowLocationChanged(object sender, EventArgs e)
		{
			using (var host = _browser.Browser.GetHost())
			{
				host.NotifyMoveOrResizeStarted();
			}
		}
		private bool BrowserKey(object sender, Key key, ModifierKeys modifiers)
		{
			// Ctrl, Alt or Windows held (Shift alone does not count), or any key from F1 to F24,
			// goes to the toolbar shortcuts. For example, Ctrl+S is forwarded and Shift+A is not.
			// Task.Run lets this handler return without waiting for the UI thread.
			if ((modifiers != ModifierKeys.None && modifiers != ModifierKeys.Shift) || (key >= Key.F1 && key <= Key.F24))
			{
				System.Threading.Tasks.Task.Run(() =>
				{
					System.Windows.Application.Current.Dispatcher.Invoke(() =>
					{
						AppManager.Instance.ToolbarViewModel.ToolBarShortCut(key, modifiers);
					});
				});
			}

			return false;
		}

		/// <summary>
		/// Called from CEF and blocks in Invoke until the UI thread has handled the query, so rs is
		/// final before response is set. An unknown name, or a form of the wrong type, gives a null
		/// response.
		/// </summary>
		private void BrowserQuery(object sender, string name, string request, out string response)
		{
			string rs = null;
			System.Windows.Application.Current.Dispatcher.Invoke(() =>
			{
				switch (name)
				{
					case "state":
						{
							if (_form is DraneRia.Forms.TypingReport && (_form as DraneRia.Forms.TypingReport).SetState(request))
							{
								// "state" answers "true" only when SetState succeeds; otherwise
								// the response stays null.
								rs = "true";
							}
						}
						break;

					case "tool":
						{
							if (_form is DraneRia.Forms.TypingReport)
							{
								(_form as DraneRia.Forms.TypingReport).SetTool(request);
							}
						}
						break;

					case "getDocument":
						{
							if (_form is DraneRia.Forms.TypingReport)
							{
								// The restored document is returned to the page as JSON text.
								rs = Newtonsoft.Json.JsonConvert.SerializeObject((_form as DraneRia.Forms.TypingReport).GetRestored());
							}
						}
						break;

					case "getResult":
						{
							if (_form is DraneRia.Forms.FollowUpRequest)
							{
								(_form as DraneRia.Forms.FollowUpRequest).GetResult(request);
							}
						}
						break;
				}
			});
			response = rs;
		}

		private void LoadEnd(object sender, LoadEndEventArgs e)
		{
			// Only the first LoadEnd after OpenPage schedules completion. After 100 ms on a pool
			// thread, _isOpened is set and LoadComplete runs on the UI thread at Background
			// priority.
			if (!_isOpened && !_loadScheduled)
			{
				_loadScheduled = true;
				System.Threading.Tasks.Task.Run(() => {
					System.Threading.Thread.Sleep(100);
					_isOpened = true;
					System.Windows.Application.Current.Dispatcher.Invoke(LoadComplete, System.Windows.Threading.DispatcherPriority.Background);
				});
			}
		}

		public override void OpenPage(string url)
		{
			// Both flags are reset, so script calls wait for the new page's load end.
			_isOpened = false;
			_loadScheduled = false;
			using (var frame = _browser.Browser.GetMainFrame())
			{
				frame.LoadUrl(url);
			}
		}

		private string GetStringParam(string value)
		{
			// Wraps value in single quotes as a JavaScript string literal. Backslashes are escaped
			// first so the later escapes are not doubled. For example, a'b followed by a newline
			// becomes the text 'a\'b\n'.
			return "'" + value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n") + "'";
		}

		private bool IsNumeric(object value)
		{
			return value is sbyte
					|| value is byte
					|| value is short
					|| value is ushort
					|| value is int
					|| value is uint
					|| value is long
					|| value is ulong
					|| value is float
					|| value is double
					|| value is decimal;
		}

		/// <summary>
		/// Builds name(arg1,arg2,...). Null becomes null, numbers use invariant culture so decimals
		/// keep a dot, bools are lowercased, and anything else is quoted through ToString. For
		/// example, Set with {1.5, true, "x"} gives Set(1.5,true,'x'), and null or empty args give
		/// Set().
		/// </summary>
		private string PrepareJavascript(string name, object[] args)
		{
			var builder = new StringBuilder();
			builder.Append(name);
			builder.Append('(');
			if (args != null && args.Length > 0)
			{
				for (int i = 0; i < args.Length; ++i)
				{
					if (i > 0)
					{
						builder.Append(',');
					}
					var arg = args[i];
					if (arg == null)
					{
						builder.Append("null");
					}
					else if (IsNumeric(arg))
					{
						builder.Append(Convert.ToString(arg, System.Globalization.CultureInfo.InvariantCulture));
					}
					else if (arg is bool)
					{
						builder.Append(arg.ToString().ToLowerInvariant());
					}
					else
					{
						builder.Append(GetStringParam(arg.ToString()));
					}
				}
			}
			builder.Append(')');
			return builder.ToString();
		}

		public override void Invoke(Action action)
		{
			// Runs the action at once on the caller's thread.
			action.Invoke();
		}

		public override void InvokeVoid(string name, object[] args = null)
		{
			if (_isOpened)
			{
				_browser.ExecuteJavaScript(PrepareJavascript(name, args));
			}
		}

		public override T InvokeFunction<T>(string name, object[] args = null)
		{
			if (_isOpened)
			{
				var result = _browser.EvaluateJavaScript(PrepareJavascript(name, args));
				// Only a successful evaluation is JSON-deserialized into T. A page that is not
				// open, a null result or a failed evaluation gives default(T).
				if (result != null && result.Success)
				{
					return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(result.Result);
				}
			}
			return default(T);
		}
		public override bool IsOpened
		{
			get
			{
				return _isOpened;
			}
		}
		public static void Initialize()
		{
			if (!_isInitialized)
			{
				// This must run before any CefWebBrowser can get a browser. Resources and the log
				// folder sit beside the entry assembly, and the caches go to the temp directory.
				// MultiThreadedMessageLoop lets CEF run its own UI thread.
				CefRuntime.EnableHighDpiSupport();
				var path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
				CefRuntime.Load(null);
				var tempPath = System.IO.Path.GetTempPath();
				var settings = new CefSettings { BackgroundColor = new CefColor(0xFF363636u), MultiThreadedMessageLoop = true,
					ResourcesDirPath = path,
					LogFile = System.IO.Path.Combine(path, "log", "cef.log"), LogSeverity = CefLogSeverity.Error,
					CachePath = tempPath,
					RootCachePath = tempPath,
					NoSandbox = true,
					UncaughtExceptionStackSize = 100,
					};


				CefRuntime.Initialize(new CefMainArgs(new string[] { }), settings, new WebApp(false), IntPtr.Zero);
				// Follows the runtime's own state, so a failed Initialize leaves this false and a
				// later call tries again.
				_isInitialized = CefRuntime.IsInitialized;

				// Shuts CEF down when the process exits.
				AppDomain.CurrentDomain.ProcessExit += (o, e) => { 
					CefRuntime.Shutdown(); 
				};
			}
		}
		public override bool Focus(bool focusEditor)
		{
			bool b = false;
			if (IsOpened)
			{
				using (var host = _browser.Browser.GetHost())
				{
					host.SetFocus(true);
				}
				if (focusEditor)
				{
					InvokeVoid("FocusEditor");
				}
			}
			return b;
		}

		public override bool FocusDocument()
		{
			if (IsOpened)
			{
				using (var host = _browser.Browser.GetHost())
				{
					host.SetFocus(true);
				}
				return true;
			}
			return false;
		}

		public override void Paste()
		{
			var text = System.Windows.Forms.Clipboard.GetText();
			InvokeVoid("InsertText", new object[] { text });
		}

		public override void Stop()
		{
			_browser.StopLoad();
		}

		protected override void SetZoom(int zoom)
		{
			using (var host = _browser.Browser.GetHost())
			{
				// Maps percent zoom to a CEF zoom level in steps of 25: 100 gives 0, 150 gives 2
				// and 75 gives -1.
				host.SetZoomLevel((zoom - 100) / 25.0);
			}
		}

		public override IntPtr Handle
		{
			get { return _browser.Handle; }
		}

		public override bool Focused
		{
			get { return _browser.Focused; }
		}

		public override bool IsInitialized
		{
			// Reports whether the page is ready, not whether CEF is initialized.
			get { return _isOpened; }
		}

		public override object GetActiveElement()
		{
			// No active element is exposed for this browser, so this always returns null.
			return null;
		}
	}
}
