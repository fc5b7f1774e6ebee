namespace DraneRia.Images
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Class definition for plain storage of DICOM image data.
    /// </summary>
    public class DicomImageData : IDisposable
    {
        #region public Properties
        /// <summary>
        /// Liest die Pixeldaten.
        /// </summary>
        public IntPtr Pixels
        {
            get;
            private set;
        }
        /// <summary>
        /// Liest die Breite in Pixeln.
        /// </summary>
        public int Width
        {
            get;
            private set;
        }
        /// <summary>
        /// Liest die Höhe in Pixeln.
        /// </summary>
        public int Height
        {
            get;
            private set;
        }
        /// <summary>
        /// Liest, ob das Bild farbig oder in Grauwerten vorliegt.
        /// </summary>
        public bool IsColor
        {
            get;
            private set;
        }
        /// <summary>
        /// Liest die Länge der Pixeldaten.
        /// </summary>
        public int Size
        {
            get;
            private set;
        }
        #endregion
        #region private Members
        /// <summary>
        /// GetStride returns the number of bytes of one row of a DICOM image.
        /// </summary>
        /// <param name="width">
        /// The original Width of the DICOM image.
        /// </param>
        /// <param name="isColor">
        /// <c>true</c> if the DICOM image is represented in colors, else <c>false</c>.
        /// </param>
        public static int GetStride(int width, bool isColor) => (((width) * (isColor ? 24 : 8)) + 31) / 32 * 4;
        #endregion
        #region constructors
        /// <summary>
        /// Initialisiert eine neue Instanz der <see cref="DicomImageData"/>-Klasse.
        /// </summary>
        /// <param name="width">
        /// Die Anzahl der Pixel in horizontaler Richtung.
        /// </param>
        /// <param name="height">
        /// Die Anzahl der Pixel in vertikaler Richtung.
        /// </param>
        /// <param name="isColor">
        /// <c>true</c>, wenn die Pixeldaten die Farben wiedergeben, sonst <c>false</c>.
        /// </param>
        public DicomImageData(int width, int height, bool isColor)
        {
            this.Width = width;
            this.Height = height;
            this.IsColor = isColor;
            // Size covers the padded rows, not width * bytes-per-pixel alone; with width 101 in
            // grey, each row takes 104 bytes.
            this.Size = this.Height * DicomImageData.GetStride(width, isColor);
            // Memory is unmanaged and not zeroed; it is freed only through Dispose, as no
            // finalizer is present.
            this.Pixels = Marshal.AllocHGlobal(this.Size);
        }
        #endregion
        #region IDisposable implementation
        /// <summary>
        /// Releases all the resources.
        /// </summary>
        public void Dispose()
        {
            // Pixels is set to zero after freeing, so a second Dispose does not free the block
            // again.
            if (this.Pixels != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this.Pixels);
                this.Pixels = IntPtr.Zero;
            }
        }
        #endregion
    }
}
