/*
 * Drives a WinForms web browser control as a BrowserWrapper. The constructor hosts the control and
 * gives page script a COM scripting object chosen by form type. OpenPage navigates with the
 * authorization header, and the DocumentCompleted that follows stores the document and calls
 * LoadComplete. _document doubles as the readiness flag: it is null from OpenPage until that
 * event, and the script calls, IsOpened and IsInitialized test it. Script results come back as
 * JSON strings.
 */
using Newtonsoft.Json;
using PluginInterface;
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DraneRia.Utils
{
	public class BrowserWrapperExplorer : BrowserWrapper
	{
		private IEBrowser _browser;
		private System.Windows.Forms.HtmlDocument _document;
		private string _authHeader;
		/// <summary>
		/// Set once the window titles have been renamed, so renaming happens on the first load
		/// only.
		/// </summary>
		private bool _isRenamed;

		public BrowserWrapperExplorer(System.Windows.Controls.Decorator parent, IBrowserForm form, string authHeader)
		{
			_form = form;
			_authHeader = authHeader;
			_browser = new IEBrowser();
			_browser.PreviewKeyDown += WebControlPreviewKeyDown;
			_browser.ScriptErrorsSuppressed = true;
			_browser.IsWebBrowserContextMenuEnabled = true;

			if (form is DraneRia.Forms.TypingReport)
			{
				_browser.ObjectForScripting = new BrowserScriptingTyping(form as DraneRia.Forms.TypingReport);
			}
			else if (form is DraneRia.Forms.FollowUpRequest)
			{
				_browser.ObjectForScripting = new BrowserScriptingFollowUp(form as DraneRia.Forms.FollowUpRequest);
			}
			CreateHost(parent, _browser);
		}
		public override bool IsIE
		{
			get
			{
				return true;
			}
		}
		public override void OpenPage(string url)
		{
			_document = null;
			// Subscribed on each navigation and removed in the handler, so only the first
			// DocumentCompleted after each OpenPage is handled.
			_browser.DocumentCompleted += WebControlLoadCompleted;
			// The extra header string has the form Authorization:<header>; the target frame is
			// empty and there is no post data.
			_browser.Navigate(new Uri(url), "", null, HttpRequestHeader.Authorization.ToString() + ":" + _authHeader);
		}

		public override void Invoke(Action action)
		{
			// Queued at ApplicationIdle priority and waited for, so the action runs after pending
			// higher-priority UI work.
			Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, action);
		}

		public override void InvokeVoid(string name, object[] args = null)
		{
			if (_document != null)
			{
				_document.InvokeScript(name, args);
			}
		}

		public override T InvokeFunction<T>(string name, object[] args = null)
		{
			if (_document != null)
			{
				var result = _document.InvokeScript(name, args);
				// Script returning nothing arrives as null or DBNull, and both give default(T).
				// Any other result is cast to string, so it must be JSON text.
				if (result != null && !(result is DBNull))
				{
					return JsonConvert.DeserializeObject<T>((string)result);
				}
			}
			return default(T);
		}

		public override bool Focus(bool focusEditor)
		{
			bool b = false;
			if (_document != null)
			{
				b = _browser.Focus();
				if (focusEditor)
				{
					InvokeVoid("FocusEditor");
				}
			}
			return b;
		}

		public override bool FocusDocument()
		{
			if (_document != null)
			{
				_document.Focus();
				return true;
			}
			return false;
		}

		public override void Paste()
		{
			_document.ExecCommand("paste", false, null);
		}

		public override void Stop()
		{
			_browser.Stop();
		}

		protected override void SetZoom(int zoom)
		{
			_browser.SetZoom(zoom);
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
			get { return _document != null; }
		}

		public override object GetActiveElement()
		{
			if (_document == null) return null;
			return _document.ActiveElement;
		}

		private void WebControlPreviewKeyDown(object sender, System.Windows.Forms.PreviewKeyDownEventArgs e)
		{
			if (e.KeyCode == System.Windows.Forms.Keys.F5 || e.Control && (e.KeyCode == System.Windows.Forms.Keys.O || e.KeyCode == System.Windows.Forms.Keys.R))
			{ //open in new, refresh reports
				// Marking these keys as input keys makes them reach the control as ordinary key
				// input.
				e.IsInputKey = true;
			}
		}

		public override bool IsOpened
		{
			get
			{
				return _document != null;
			}
		}

		private void WebControlLoadCompleted(object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs args)
		{
			_browser.DocumentCompleted -= WebControlLoadCompleted;
			_document = _browser.Document;
			// For typing forms only, walks the child window chain Shell Embedding, Shell DocObject
			// View, Internet Explorer_Server, then renames the form window and the innermost
			// window. _isRenamed is set once the middle window has been found.
			if (!_isRenamed && _form is DraneRia.Forms.TypingReport)
			{
				var IEServerHandle = _browser.Handle;
				if (IEServerHandle != IntPtr.Zero)
				{
					IEServerHandle = Win32.FindWindowEx(IEServerHandle, IntPtr.Zero, "Shell Embedding", null);
					if (IEServerHandle != IntPtr.Zero)
					{
						IEServerHandle = Win32.FindWindowEx(IEServerHandle, IntPtr.Zero, "Shell DocObject View", null);
						if (IEServerHandle != IntPtr.Zero)
						{
							IEServerHandle = Win32.FindWindowEx(IEServerHandle, IntPtr.Zero, "Internet Explorer_Server", null);
							Win32.SetWindowText(_form.GetHandle(), "Zalvovel Dictation Window");
							Win32.SetWindowText(IEServerHandle, "Zalvovel Dictation Box");
							_isRenamed = true;
						}
					}
				}
			}
			// Runs after _document is set, so code it triggers already sees IsOpened as true.
			LoadComplete();
		}
	}
}
