/*
 * Declares the user32 entry points and structures for P/Invoke: registering a window class and
 * creating a window on it, finding a window by class or title, sending it plain or WM_COPYDATA
 * messages, bringing it forward and flashing it. String parameters are marshalled as UTF-16 to
 * match the W functions.
 */
using System;
using System.Runtime.InteropServices;

namespace WorklistAssistant
{
    /// <summary>
    /// The user32 calls of the hidden message window, the viewer messages and the dialogs.
    /// </summary>
    public static class Win32
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            /// <summary>
            /// Fields follow the Win32 COPYDATASTRUCT order; cbData is the byte count of the buffer
            /// that lpData points to, and that buffer must stay valid until SendMessage returns.
            /// </summary>
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WNDCLASS
        {
            public uint style;
            /// <summary>
            /// A native function pointer; the delegate behind it must stay referenced for as long
            /// as the window exists, or the collector may free it.
            /// </summary>
            public IntPtr lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public IntPtr hInstance;
            public IntPtr hIcon;
            public IntPtr hCursor;
            public IntPtr hbrBackground;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszMenuName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszClassName;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FLASHWINFO
        {
            /// <summary>
            /// Must be set to the marshalled size of this struct before FlashWindowEx is called.
            /// </summary>
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        public const uint FLASHW_STOP = 0;
        /// <summary>
        /// FLASHW_ALL flashes both the caption and the taskbar button; FLASHW_TIMERNOFG keeps
        /// flashing until the window comes to the foreground; the two are combined with OR.
        /// </summary>
        public const uint FLASHW_ALL = 3;
        public const uint FLASHW_TIMERNOFG = 12;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The same SendMessageW export, declared again so that the struct is passed by reference,
        /// as WM_COPYDATA expects.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        public static extern IntPtr SendMessageData(IntPtr hWnd, uint msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        /// <summary>
        /// Returns the class atom, or 0 on failure, with the reason available from
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern ushort RegisterClassW([In] ref WNDCLASS lpWndClass);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr CreateWindowExW(uint dwExStyle, [MarshalAs(UnmanagedType.LPWStr)] string lpClassName,
            [MarshalAs(UnmanagedType.LPWStr)] string lpWindowName, uint dwStyle, int x, int y, int nWidth, int nHeight,
            IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

        [DllImport("user32.dll")]
        public static extern IntPtr DefWindowProcW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool DestroyWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool FlashWindowEx(ref FLASHWINFO pwfi);
    }
}
