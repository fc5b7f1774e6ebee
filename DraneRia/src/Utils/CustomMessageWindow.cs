using System;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Windows;
using DraneRia.Layout;

namespace DraneRia.Utils
{
    /// <summary>
    /// Hidden window (class DraneRiaServiceWindow) through which a second copy of the viewer, or
    /// the worklist assistant, reaches the running one: message 1124 is answered with 1 and brings
    /// the viewer to the front, WM_COPYDATA carries tab-joined command line arguments
    /// (ZalvovelSendData) that go to AppManager.ProcessCommands.
    /// </summary>
    public class CustomMessageWindow : IDisposable
    {
        public const uint WM_ZALVOVEL_MESSAGE = 1124;

        private const int ERROR_CLASS_ALREADY_EXISTS = 1410;
        private const string ClassName = "DraneRiaServiceWindow";

        private delegate IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        private IntPtr _hwnd;
        private WndProc _wndProcDelegate;

        /// <summary>
        /// Sends msg to the running viewer's window; zero when there is none.
        /// </summary>
        public IntPtr SendMessage(uint msg, IntPtr wParam)
        {
            var hwnd = Win32.FindWindow(ClassName, null);
            return hwnd == IntPtr.Zero ? IntPtr.Zero : Win32.SendMessage(hwnd, msg, wParam, IntPtr.Zero);
        }

        public IntPtr SendData(COPYDATASTRUCT data)
        {
            var hwnd = Win32.FindWindow(ClassName, null);
            return hwnd == IntPtr.Zero ? IntPtr.Zero : Win32.SendMessageData(hwnd, Win32.WM_COPYDATA, IntPtr.Zero, ref data);
        }

        public void InitWindow()
        {
            // Kept in a field so the collector does not take the delegate Windows calls.
            _wndProcDelegate = CustomWndProc;
            var windowClass = new Win32.WNDCLASS
            {
                lpszClassName = ClassName,
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProcDelegate)
            };
            if (Win32.RegisterClassW(ref windowClass) == 0 && Marshal.GetLastWin32Error() != ERROR_CLASS_ALREADY_EXISTS)
                throw new Exception("Could not register window class");
            _hwnd = Win32.CreateWindowExW(0, ClassName, string.Empty, 0, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        }

        public void Dispose()
        {
            if (_hwnd != IntPtr.Zero)
            {
                Win32.DestroyWindow(_hwnd);
                _hwnd = IntPtr.Zero;
            }
        }

        private static IntPtr CustomWndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg == WM_ZALVOVEL_MESSAGE)
            {
                var manager = AppManager.Instance;
                if (manager != null && manager.IsInitialized && manager.LastActiveWorkspace != null)
                {
                    manager.LastActiveWorkspace.Activate();
                    Win32.SetForegroundWindow(manager.LastActiveWorkspace.Handle);
                }
                return new IntPtr(1);
            }
            if (msg == Win32.WM_COPYDATA)
            {
                var copyData = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
                var data = (ZalvovelSendData)Marshal.PtrToStructure(copyData.lpData, typeof(ZalvovelSendData));
                var arguments = ParseArguments((data.Message ?? string.Empty).Split('\t'));
                // Handled after the sender is answered, so it is not kept waiting on dialogs.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (AppManager.Instance != null && AppManager.Instance.IsInitialized)
                        AppManager.Instance.ProcessCommands(arguments);
                }));
                return new IntPtr(1);
            }
            return Win32.DefWindowProcW(hWnd, msg, wParam, lParam);
        }

        /// <summary>
        /// Command line arguments as keys and values: "-key=value", or "-key" followed by its value
        /// ("-accession 123"); a key without a value gets an empty one.
        /// </summary>
        public static NameValueCollection ParseArguments(string[] args)
        {
            var result = new NameValueCollection();
            if (args == null)
                return result;
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (string.IsNullOrEmpty(arg))
                    continue;
                var pos = arg.IndexOf('=');
                if (pos > 0)
                {
                    result[arg.Substring(0, pos)] = arg.Substring(pos + 1);
                }
                else if (arg.StartsWith("-") && i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                {
                    result[arg] = args[++i];
                }
                else
                {
                    result[arg] = string.Empty;
                }
            }
            return result;
        }
    }
}
