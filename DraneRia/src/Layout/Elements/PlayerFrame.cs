/*
 * Wraps an off-screen GDI memory device context compatible with a given DC, with a bitmap of the
 * requested size selected into it. The constructor creates both, and Dispose releases them.
 */
using System;
using DraneRia.Utils;

namespace DraneRia.Layout.Elements
{
    public class PlayerFrame : IDisposable
    {
        public IntPtr Bitmap;
        public IntPtr DC;
        public int Width;
        public int Height;

        public PlayerFrame(IntPtr dc, int width, int height)
        {
            Width = width;
            Height = height;

            DC = Win32.CreateCompatibleDC(dc);
            // SelectObject returns the object that was selected before, so this field holds the
            // memory DC's original bitmap, not the new compatible bitmap.
            Bitmap = Win32.SelectObject(DC, Win32.CreateCompatibleBitmap(dc, Width, Height));
        }

        public void Dispose()
        {
            // Selecting the original bitmap back returns the compatible bitmap, which is then
            // deleted; the DC can only be deleted after this.
            Win32.DeleteObject(Win32.SelectObject(DC, Bitmap));
            Win32.DeleteDC(DC);
        }
    }
}
