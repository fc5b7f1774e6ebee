/*
 * Wraps an image file path and loads it into a frozen WPF bitmap the first time Image is read,
 * recording its width and height. Create returns a DICOM-specific subclass when the file is
 * recognised as DICOM. Load failures go to the static UnhandledException handler and are replaced
 * by the shared FakeBitmap.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DraneRia.ImageSource.Dicom;

namespace DraneRia.ImageSource {
	public class ViewerImageSource : IDisposable {
		public static ViewerImageExceptionHandler UnhandledException;

		public ViewerImageSource(string fileName) {
			this.FileName = fileName;
		}

		/// <summary>
		/// Returns null for a null or empty path instead of throwing.
		/// </summary>
		public static ViewerImageSource Create(string uri) {
			if (string.IsNullOrEmpty(uri))
				return null;
			else if (DicomFileFormat.IsDicomFileFormat(uri))
				return new ViewerDicomSource(uri);
			else
				return new ViewerImageSource(uri);
		}

		public ViewerImageSource(string fileName, BitmapSource source) {
			this.FileName = fileName;
			_image = source;
		}

		public string FileName { get; private set; } = null;

		public int Width { get; protected set; } = 0;

		public int Height { get; protected set; } = 0;

		public static BitmapSource FakeBitmap { get; set; }

		protected static void HandleException(ViewerImageSource sender, Exception e) {
			if (UnhandledException != null)
				UnhandledException(sender.FileName, e);
		}

		protected BitmapSource _image = null;
		public BitmapSource Image {
			get {
				CheckImage();
				return _image;
			}
		}

		public bool IsImageCreated {
			get {
				return _image != null;
			}
		}

		/// <summary>
		/// A zero Width means the size is not yet recorded, so a bitmap given to the constructor
		/// gets its size filled in here.
		/// </summary>
		public void CheckImage() {
			if (Width == 0 && _image != null) {
				Width = (int)_image.Width;
				Height = (int)_image.Height;
			}

			if (_image == null) {
				CreateImage();
				Width = (int)_image.Width;
				Height = (int)_image.Height;
			}
		}

		public void ClearImage() {
			if (_image != null)
				_image = null;
		}

		protected virtual void CreateImage() {
			FileStream fs = null;
			try {
				fs = File.OpenRead(FileName);
				BitmapImage image = new BitmapImage();
				image.BeginInit();
				// OnLoad reads the whole stream during EndInit, so the file stream can be closed
				// below without losing the pixels.
				image.CacheOption = BitmapCacheOption.OnLoad;
				image.StreamSource = fs;
				image.EndInit();
				_image = image;
				// A frozen bitmap is read-only and can be used from threads other than the one
				// that loaded it.
				_image.Freeze();
			}
			catch (Exception e) {
				HandleException(this, e);
				_image = FakeBitmap;
			}

			if (fs != null) {
				fs.Close();
				fs.Dispose();
			}
		}

		/// <summary>
		/// Subclasses override this to release their own resources.
		/// </summary>
		protected virtual void Dispose(bool disposing) { }

		public void Dispose() {
			Dispose(true);
		}

		~ViewerImageSource() {
			Dispose(false);
		}
	}
}
