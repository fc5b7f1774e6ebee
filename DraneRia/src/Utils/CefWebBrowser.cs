using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using PluginInterface;
using PelroVan;

namespace DraneRia.Utils
{
	/// <summary>
	/// Snapshot of the page's loading and back/forward availability, passed with a loading-state
	/// change.
	/// </summary>
	public class LoadingStateChangeEventArgs : EventArgs
	{
		public bool IsLoading { get; private set; }
		public bool CanGoBack { get; private set; }
		public bool CanGoForward { get; private set; }

		public LoadingStateChangeEventArgs(bool isLoading, bool canGoBack, bool canGoForward)
		{
			IsLoading = isLoading;
			CanGoBack = canGoBack;
			CanGoForward = canGoForward;
		}
	}

	public class LoadStartEventArgs : EventArgs
	{
		public CefFrame Frame { get; private set; }

		public LoadStartEventArgs(CefFrame frame)
		{
			Frame = frame;
		}
	}

	public class RenderProcessTerminatedEventArgs : EventArgs
	{
		public CefTerminationStatus Status { get; private set; }

		public RenderProcessTerminatedEventArgs(CefTerminationStatus status)
		{
			Status = status;
		}
	}

	/// <summary>
	/// Handling of mouse wheel messages for focus-lacking forms controls hosted by a WindowsFormsHost.
	/// Redirects mouse wheel messages from the message queue, as otherwise only controls that have input focus would receive them.
	/// </summary>
	internal sealed class MouseWheelMessageFilter : IMessageFilter
	{
		/// <summary>
		/// Hosts that are loaded and have the behavior enabled. The filter is registered with the
		/// application exactly while this set is non-empty.
		/// </summary>
		private readonly HashSet<System.Windows.Forms.Integration.WindowsFormsHost> TrackedHosts;

		public MouseWheelMessageFilter()
		{
			TrackedHosts = new HashSet<System.Windows.Forms.Integration.WindowsFormsHost>();
		}

		/// <summary>
		/// Redirect only to a live, visible child that has a window handle. A focused child already
		/// receives wheel messages on its own.
		/// </summary>
		private static bool ConsiderRedirect(System.Windows.Forms.Integration.WindowsFormsHost host)
		{
			var child = host.Child;
			return child != null && !child.IsDisposed && child.IsHandleCreated && child.Visible && !child.Focused;
		}

		private static int DeltaFromWParam(IntPtr wParam)
		{
			// The delta is the signed high word of wParam: 0xFF880000 gives -120, one notch toward
			// the user, and 0x00780000 gives +120.
			return (short)(((long)wParam >> 16) & 0xffff); // signed int for +/-
		}

		private static MouseButtons MouseButtonsFromWParam(IntPtr wParam)
		{
			// The low word holds the MK_* flags for the mouse buttons held during the wheel turn.
			int value = (int)((long)wParam & 0xffff);
			MouseButtons result = MouseButtons.None;
			if (value != 0)
			{   // only if not none
				if ((value & (int)Win32.MouseButtonState.MkLButton) == (int)Win32.MouseButtonState.MkLButton)
					result |= MouseButtons.Left;
				if ((value & (int)Win32.MouseButtonState.MkMButton) == (int)Win32.MouseButtonState.MkMButton)
					result |= MouseButtons.Middle;
				if ((value & (int)Win32.MouseButtonState.MkRButton) == (int)Win32.MouseButtonState.MkRButton)
					result |= MouseButtons.Right;
				if ((value & (int)Win32.MouseButtonState.MkXButton1) == (int)Win32.MouseButtonState.MkXButton1)
					result |= MouseButtons.XButton1;
				if ((value & (int)Win32.MouseButtonState.MkXButton2) == (int)Win32.MouseButtonState.MkXButton2)
					result |= MouseButtons.XButton2;
			}
			return result;
		}

		/// <summary>
		/// True when child is parent or any of its ancestors. The walk stops once GetParent returns
		/// no window.
		/// </summary>
		private bool CheckChild(IntPtr parent, IntPtr child)
		{
			if (parent == child)
				return true;

			child = Win32.GetParent(child);
			if (child == IntPtr.Zero)
				return false;

			return CheckChild(parent, child);
		}

		public bool PreFilterMessage(ref Message m)
		{
			// Handle only WM_MOUSEWHEEL
			if (m.Msg == (int)Win32.Messages.WM_MOUSEWHEEL)
			{
				// lParam packs the cursor's screen x in the low word and y in the high word. The
				// Point(int) constructor splits them that way.
				IntPtr here = Win32.WindowFromPoint(new System.Drawing.Point((int)m.LParam));
				foreach (var host in TrackedHosts)
				{
					if (ConsiderRedirect(host) && CheckChild(host.Child.Handle, here))
					{
						int delta = DeltaFromWParam(m.WParam);
						// Raise the WPF routed event first so WPF handlers above the host see the
						// wheel, then send the raw message to the window under the cursor.
						// Returning true drops the queued message so it is not delivered twice.
						host.RaiseEvent(new System.Windows.Input.MouseWheelEventArgs(
							System.Windows.Input.InputManager.Current.PrimaryMouseDevice,
							Environment.TickCount,
							delta)
						{ RoutedEvent = System.Windows.UIElement.MouseWheelEvent });
						Win32.SendMessage(here, (UInt32)m.Msg, m.WParam, m.LParam);
						return true;
					}
				}
			}
			return false;
		}

		public void IsEnabledChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			var host = o as System.Windows.Forms.Integration.WindowsFormsHost;
			if (host == null)
				return;

			if ((bool)e.NewValue)
			{   // Starting to track
				host.Loaded += OnHostLoaded;
				host.Unloaded += OnHostUnloaded;

				// A host that is not loaded yet is added later by OnHostLoaded. Add returns false
				// for a duplicate, so the filter is added only when the first host arrives.
				if (host.IsLoaded && TrackedHosts.Add(host) && TrackedHosts.Count == 1)
				{   // starting the application-wide tracking...
					System.Windows.Forms.Application.AddMessageFilter(this);
				}
			}
			else
			{   // Stopping the tracking
				// Unsubscribe so a later Loaded cannot add the host back after tracking was turned
				// off.
				host.Loaded -= OnHostLoaded;
				host.Unloaded -= OnHostUnloaded;
				if (TrackedHosts.Remove(host) && TrackedHosts.Count == 0)
				{   // nothing to track, no need to filter
					System.Windows.Forms.Application.RemoveMessageFilter(this);
				}
			}
		}

		/// <summary>
		/// Loaded and Unloaded can fire repeatedly, e.g. when the host is re-parented. Set
		/// semantics keep the register/unregister pairing balanced.
		/// </summary>
		private void OnHostLoaded(object sender, EventArgs e)
		{
			var wfh = (System.Windows.Forms.Integration.WindowsFormsHost)sender;
			if (TrackedHosts.Add(wfh) && TrackedHosts.Count == 1)
			{
				System.Windows.Forms.Application.AddMessageFilter(this);
			}
		}

		private void OnHostUnloaded(object sender, EventArgs e)
		{
			var wfh = (System.Windows.Forms.Integration.WindowsFormsHost)sender;
			if (TrackedHosts.Remove(wfh) && TrackedHosts.Count == 0)
			{
				System.Windows.Forms.Application.RemoveMessageFilter(this);
			}
		}
	}

	public sealed class StatusMessageEventArgs : EventArgs
	{
		private readonly string _value;

		public StatusMessageEventArgs(string value)
		{
			_value = value;
		}

		public string Value
		{
			get { return _value; }
		}
	}
	/// <summary>
	/// A page or frame finished loading, with the HTTP status of its main resource.
	/// </summary>
	public class LoadEndEventArgs : EventArgs
	{
		public CefFrame Frame { get; private set; }
		public int HttpStatusCode { get; private set; }

		public LoadEndEventArgs(CefFrame frame, int httpStatusCode)
		{
			Frame = frame;
			HttpStatusCode = httpStatusCode;
		}
	}

	/// <summary>
	/// The outcome of a script evaluated in the page: Result holds the returned text when Success is true.
	/// </summary>
	public sealed class JavaScriptResult
	{
		public bool Success { get; private set; }
		public string Result { get; private set; }

		public JavaScriptResult(bool success, string result)
		{
			Success = success;
			Result = result;
		}
	}

	/// <summary>
	/// WinForms host control of a CEF browser. Requests carry the user's authorization header; page
	/// queries go to OnQuery and keys to OnKey. CEF creates the browser for the control's window only
	/// once CefRuntime is initialized; until then Browser is null and the control shows nothing.
	/// </summary>
	public class CefWebBrowser : Control
	{
		private readonly string _authHeader;

		public event EventHandler<LoadEndEventArgs> LoadEnd;
		public event BrowserQueryHandler OnQuery;
		public event BrowserKeyHandler OnKey;

		public CefWebBrowser(string authHeader)
		{
			_authHeader = authHeader;
			SetStyle(ControlStyles.ContainerControl | ControlStyles.ResizeRedraw | ControlStyles.FixedWidth | ControlStyles.FixedHeight | ControlStyles.StandardClick
				| ControlStyles.UserMouse | ControlStyles.SupportsTransparentBackColor | ControlStyles.StandardDoubleClick | ControlStyles.OptimizedDoubleBuffer
				| ControlStyles.CacheText | ControlStyles.EnableNotifyMessage | ControlStyles.DoubleBuffer | ControlStyles.OptimizedDoubleBuffer
				| ControlStyles.UseTextForAccessibility | ControlStyles.Opaque, false);
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable, true);
		}

		/// <summary>
		/// The browser CEF created for this control; null while there is none.
		/// </summary>
		public CefBrowser Browser { get; private set; }

		public string AuthHeader
		{
			get { return _authHeader; }
		}

		public void ExecuteJavaScript(string code)
		{
			if (Browser == null)
				return;
			using (var frame = Browser.GetMainFrame())
			{
				frame.ExecuteJavaScript(code, string.Empty, 0);
			}
		}

		/// <summary>
		/// Runs code in the page for its value; null when there is no browser. CEF hands values back
		/// only through the render process (WebApp), which the stand-in binding lacks, so with a
		/// browser the code runs and the evaluation reports no result.
		/// </summary>
		public JavaScriptResult EvaluateJavaScript(string code)
		{
			if (Browser == null)
				return null;
			ExecuteJavaScript(code);
			return new JavaScriptResult(false, null);
		}

		public void StopLoad()
		{
			if (Browser != null)
				Browser.StopLoad();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if (Browser == null)
				e.Graphics.Clear(BackColor);
		}
	}
}

