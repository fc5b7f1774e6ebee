/*
 * Unicode struct holding its message inline in a fixed 1024-character buffer, so strings longer
 * than 1023 characters are truncated when marshalled.
 */
using System.Runtime.InteropServices;

namespace DraneRia
{
    [StructLayout(LayoutKind.Sequential,CharSet = CharSet.Unicode)]
    public struct ZalvovelSendData
    {
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst =1024)]
        public string Message;
    }
}
