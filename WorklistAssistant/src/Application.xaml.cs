/*
 * Starts the application as a single instance guarded by a named mutex. A later instance finds the
 * running one's hidden message window by class name, asks it to show its main window and shuts
 * down. The first instance registers its own hidden window and then runs the login dialog, opening
 * the main window on success. The same window helper sends text to a separate viewer process
 * through WM_COPYDATA.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace WorklistAssistant
{
    /// <summary>
    /// App class, contains code for managing all events in the app
    /// </summary>
    public partial class App : Application
    {
        // Mutex window for checking if more than one instance exists
        static Mutex _singleMutex;

        // Window messaging
        static CustomMessageWindow _serviceWindow;

        public LoginWindow LoginWindow;

        /// <summary>
        /// Initialise the apllication, create logging
        /// </summary>
        public App() : base()
        {
            // Log any unhandled errors.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(
                (sender, args) => AppManager.LogError(
                    "Unhandled Exception", args.ExceptionObject as Exception));
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            _serviceWindow = new CustomMessageWindow();

            // activate instance if more than one instance is started
            bool isNewInstance;
            // Owning the named mutex marks the first instance; the static field keeps the mutex
            // alive for the whole run.
            _singleMutex = new Mutex(true, "ZalvovelWorklistApplication", out isNewInstance);
            if (!isNewInstance)
            {
                // Activation is sent before this process creates its own window, so FindWindow can
                // only find the window of the instance already running.
                _serviceWindow.SendMessage(false, CustomMessageWindow.WM_ZALVOVEL_MESSAGE, 
                    (IntPtr)CustomMessageWindow.VMP_ACTIVATE);
                _singleMutex = null;
                Current.Shutdown();
                return;
            }
            _serviceWindow.InitWindow();
            Login();
        }

        void Login()
        {
            AppManager.CreateInstance();

            LoginWindow = new LoginWindow();
          
            // Only a true dialog result opens the main window; cancel or close ends the
            // application.
            if (LoginWindow.ShowDialog() == true)
            {
                AppManager.Instance.ShowMainWindow(true);
                return;
            }
            AppManager.LogInfo("Login is canceled");
            if (Current != null)
                Current.Shutdown();
        }

        /// <summary>
        /// The viewer is first sent the activation message, and its reply must be exactly 1 or
        /// nothing is sent. The text then travels in a fixed 1024-character Unicode buffer.
        /// </summary>
        public bool SendViewerMessage(RadUser user, int sharedId, string message)
        {
            // send message to zalvovel viewer if running, else no backup
            if (_serviceWindow.SendMessage(true, CustomMessageWindow.WM_ZALVOVEL_MESSAGE,
                    (IntPtr)CustomMessageWindow.VMP_ACTIVATE) != new IntPtr(1))
                 return false;
            
            var dataStruct = new ZalvovelSendData
            {
                Message = message
            };

            // cbData is the marshalled struct size, 1024 UTF-16 characters × 2 = 2048 bytes.
            var copydata = new Win32.COPYDATASTRUCT
            {
                cbData = Marshal.SizeOf(dataStruct)
            };

            copydata.lpData = Marshal.AllocHGlobal(copydata.cbData);
            try
            {
                Marshal.StructureToPtr(dataStruct, copydata.lpData, true);
                return _serviceWindow.SendData(copydata) == (IntPtr)1;
            }
            finally
            {
                // Freeing here is safe to order after the call because SendMessage does not return
                // until the receiver has handled WM_COPYDATA.
                Marshal.FreeHGlobal(copydata.lpData);
            }
        }

        /// <summary>
        /// Hidden window used to exchange messages with other instances and the viewer
        /// </summary>
        public class CustomMessageWindow : IDisposable
        {
            public const uint WM_COPYDATA = 0x004A;
            public const uint WM_USER = 0x0400;
            public const uint WM_ZALVOVEL_MESSAGE = WM_USER + 100;
            public const int VMP_ACTIVATE = 0;

            private const int ERROR_CLASS_ALREADY_EXISTS = 1410;

            private const string _assistClassName = "ZalvovelAssistantServiceWindow";
            private const string _viewerClassName = "DraneRiaServiceWindow";

            private delegate IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

            private bool m_disposed;
            private IntPtr m_hwnd;
            /// <summary>
            /// Held in a field so the delegate behind the native window procedure pointer is not
            /// garbage-collected while the window exists.
            /// </summary>
            private WndProc m_wnd_proc_delegate;

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool disposing)
            {
                // Destroys the window once and resets the handle, so repeat calls do nothing.
                if (!m_disposed && m_hwnd != IntPtr.Zero)
                {
                    Win32.DestroyWindow(m_hwnd);
                    m_hwnd = IntPtr.Zero;
                }
            }

            public IntPtr SendMessage(bool toViewer, uint msg, IntPtr wParam)
            {
                // Returns zero when no window of the class exists, otherwise whatever the target's
                // window procedure returns.
                var hwnd = Win32.FindWindow(toViewer ? _viewerClassName : _assistClassName, null);
                if (hwnd == IntPtr.Zero)
                    return IntPtr.Zero;
                return Win32.SendMessage(hwnd, msg, wParam, IntPtr.Zero);
            }

            public IntPtr SendData(Win32.COPYDATASTRUCT data)
            {
                var hwnd = Win32.FindWindow(_viewerClassName, null);
                if (hwnd == IntPtr.Zero)
                    return IntPtr.Zero;
                return Win32.SendMessageData(hwnd, WM_COPYDATA, IntPtr.Zero, ref data);
            }

            public void InitWindow()
            {
                m_wnd_proc_delegate = new WndProc(CustomWndProc);

                var windowClass = new Win32.WNDCLASS
                {
                    lpszClassName = _assistClassName,
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate(m_wnd_proc_delegate)
                };

                // Registration failing because the class already exists is tolerated; any other
                // failure throws.
                if (Win32.RegisterClassW(ref windowClass) == 0 &&
                    Marshal.GetLastWin32Error() != ERROR_CLASS_ALREADY_EXISTS)
                    throw new Exception("Could not register window class");

                // Zero style and size give an invisible window that only receives messages.
                m_hwnd = Win32.CreateWindowExW(0, windowClass.lpszClassName, string.Empty, 0,
                    0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            }

            private static IntPtr CustomWndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
            {
                // another instance asks to bring the main window to front
                if (msg == WM_ZALVOVEL_MESSAGE && wParam.ToInt32() == VMP_ACTIVATE)
                {
                    AppManager.Instance.ShowMainWindow(false);
                    // Returning 1 is the reply SendViewerMessage tests for as success.
                    return new IntPtr(1);
                }
                return Win32.DefWindowProcW(hWnd, msg, wParam, lParam);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ZalvovelSendData
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
            public string Message;
        }
    }
}
