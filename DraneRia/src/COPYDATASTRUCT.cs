using System;
using System.Runtime.InteropServices;

namespace DraneRia
{
    #region Structure

    /// <summary>
    /// Sequential layout matches the native structure passed with window copy-data messages between
    /// windows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct COPYDATASTRUCT
    {
        public IntPtr dwData;   // Any value the sender chooses.
        public int cbData;      // The count of bytes in the message.
        public IntPtr lpData;   // The address of the message.
    }
    #endregion
}
