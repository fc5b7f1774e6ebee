/*
 * A serializable set of display settings that applies itself to a tile. Each setter raises
 * PropertyChanged only when the value changes. After SetTile, every such change also reapplies the
 * whole preset to that tile, so bound edits show live. ApplyPreset writes brightness, contrast,
 * inversion, window level and overlays, then builds a transform: it centres the image, rotates it
 * about the container centre, scales it according to the zoom kind, applies flips, and shifts it
 * for alignment. Depending on the toolbar, the preset goes to the tile's image alone or to every
 * image in its tile control.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using DraneRia.ViewModels;

namespace DraneRia.Layout
{
	[Serializable]
	public class HangingProtocolPreset : INotifyPropertyChanged
	{
		public string Name
		{
			get { return _name; }
			set
			{
				if (_name != value)
				{
					_name = value;
					OnPropertyChanged(nameof(Name));
				}
			}
		}
		public int Brightness
		{
			get { return _brightness; }
			set
			{
				if (_brightness != value)
				{
					_brightness = value;
					OnPropertyChanged(nameof(Brightness));
				}
			}
		}
		public int Contrast
		{
			get { return _contrast; }
			set
			{
				if (_contrast != value)
				{
					_contrast = value;
					OnPropertyChanged(nameof(Contrast));
				}
			}
		}
		public bool ApplyWindowLevel
		{
			get { return _applyWindowLevel; }
			set
			{
				if (_applyWindowLevel != value)
				{
					_applyWindowLevel = value;
					OnPropertyChanged(nameof(ApplyWindowLevel));
				}
			}
		}
		public int WLCenter
		{
			get { return _wlCenter; }
			set
			{
				if (_wlCenter != value)
				{
					_wlCenter = value;
					OnPropertyChanged(nameof(WLCenter));
				}
			}
		}
		public int WLWidth
		{
			get { return _wlWidth; }
			set
			{
				if (_wlWidth != value)
				{
					_wlWidth = value;
					OnPropertyChanged(nameof(WLWidth));
				}
			}
		}
		public bool IsInvert
		{
			get { return _isInvert; }
			set
			{
				if (_isInvert != value)
				{
					_isInvert = value;
					OnPropertyChanged(nameof(IsInvert));
				}
			}
		}
		/// <summary>
		/// 0 fits the trimmed image, 2 fits the whole image, 3 fits width; any other value keeps
		/// scale 1.
		/// </summary>
		public int ZoomKind
		{
			get { return _zoomKind; }
			set
			{
				if (_zoomKind != value)
				{
					_zoomKind = value;
					OnPropertyChanged(nameof(ZoomKind));
				}
			}
		}
		/// <summary>
		/// 0 moves the image to the left edge and 2 to the right; 1, the default, and other values
		/// keep it centred. VerticalAlign works the same way for top and bottom.
		/// </summary>
		public int HorizontalAlign
		{
			get { return _horzAlign; }
			set
			{
				if (_horzAlign != value)
				{
					_horzAlign = value;
					OnPropertyChanged(nameof(HorizontalAlign));
				}
			}
		}
		public int VerticalAlign
		{
			get { return _vertAlign; }
			set
			{
				if (_vertAlign != value)
				{
					_vertAlign = value;
					OnPropertyChanged(nameof(VerticalAlign));
				}
			}
		}
		public bool FlipHorizontal
		{
			get { return _flipHorizontal; }
			set
			{
				if (_flipHorizontal != value)
				{
					_flipHorizontal = value;
					OnPropertyChanged(nameof(FlipHorizontal));
				}
			}
		}
		public bool FlipVertical
		{
			get { return _flipVertical; }
			set
			{
				if (_flipVertical != value)
				{
					_flipVertical = value;
					OnPropertyChanged(nameof(FlipVertical));
				}
			}
		}
		/// <summary>
		/// Degrees; only whether it is a multiple of 180 matters for sizing, e.g. 90 swaps width
		/// and height.
		/// </summary>
		public int Rotate
		{
			get { return _rotate; }
			set
			{
				if (_rotate != value)
				{
					_rotate = value;
					OnPropertyChanged(nameof(Rotate));
				}
			}
		}

		public bool ShowOverlays
		{
			get { return _showOverlays; }
			set
			{
				if (_showOverlays != value)
				{
					_showOverlays = value;
					OnPropertyChanged(nameof(ShowOverlays));
				}
			}
        }

#region Apply preset
        private void applyImagePreset(TileImage tileImage, double containerWidth, double containerHeight)
        {
            if (tileImage == null)
            {
                return;
            }
            tileImage.ShowOverlays = _showOverlays;
            tileImage.Brightness = _brightness;
            tileImage.Contrast = _contrast;
            tileImage.Negative = _isInvert;
            if (_applyWindowLevel)
            {
                tileImage.SetWindowLevel(_wlCenter, _wlWidth);
            }
            else
            {
                tileImage.ResetWindowLevel();
            }
            var sourceWidth = tileImage.ImageSource.Width;
            var sourceHeight = tileImage.ImageSource.Height;
            // The cast comes before the integer halving, e.g. container 800x600 and image 512x512
            // give x=144, y=44.
            int x = (int)(containerWidth - sourceWidth) / 2;
            int y = (int)(containerHeight - sourceHeight) / 2;
            int zoomKind = _zoomKind;
            if (_zoomKind == 0)
            {
                // Apply trim and calculate transformation as "fit" 
                if (tileImage.Trimming)
                {
                    sourceWidth = tileImage.TrimWidth;
                    sourceHeight = tileImage.TrimHeight;
                    x = (int)(containerWidth - sourceWidth) / 2
                       - tileImage.TrimX;
                    y = (int)(containerHeight - sourceHeight) / 2
                        - tileImage.TrimY;
                }
                zoomKind = 2;
            }
            var imgTrans = new TransformGroup();
            imgTrans.Children.Add(new TranslateTransform(x, y));
            if (_rotate != 0)
            {
                imgTrans.Children.Add(new RotateTransform(_rotate, containerWidth / 2, containerHeight / 2));
            }
            double scale = 1d;
            switch (zoomKind)
            {
            case 2:
                // Fit scale is the smaller ratio, with dimensions swapped for quarter turns, e.g.
                // 800x600 over 512x512 gives min(1.5625, 1.171875).
                scale = (_rotate % 180) == 0 ?
                    Math.Min(containerWidth / sourceWidth, containerHeight / sourceHeight) :
                    Math.Min(containerWidth / sourceHeight, containerHeight / sourceWidth);
                imgTrans.Children.Add(new ScaleTransform(
                    scale,
                    scale,
                    containerWidth / 2,
                    containerHeight / 2));
                break;
            case 3:
                // Fits width only, e.g. 800/512 = 1.5625, so the height may overflow.
                scale = (_rotate % 180) == 0 ?
                    containerWidth / sourceWidth :
                    containerWidth / sourceHeight;
                imgTrans.Children.Add(new ScaleTransform(
                    scale,
                    scale,
                    containerWidth / 2,
                    containerHeight / 2));
                break;
            }
            if (_flipHorizontal)
            {
                imgTrans.Children.Add(new ScaleTransform(-1, 1, ((int)(containerWidth / 2)), ((int)(containerHeight / 2))));
            }
            if (_flipVertical)
            {
                imgTrans.Children.Add(new ScaleTransform(1, -1, ((int)(containerWidth / 2)), ((int)(containerHeight / 2))));
            }
            // Displayed size after rotation and scaling, which the alignment shift needs.
            double w = (_rotate % 180) == 0 ? sourceWidth : sourceHeight;
            double h = (_rotate % 180) == 0 ? sourceHeight : sourceWidth;
            double scaleWidth = w * scale;
            double scaleHeight = h * scale;
            x = 0;
            y = 0;
            // Moves the centred image by half the free space, e.g. displayed width 600 in 800
            // gives -100 for 0 and +100 for 2.
            switch (_horzAlign)
            {
            case 0:
                x = -(int)((containerWidth - scaleWidth) / 2);
                break;
            case 2:
                x = (int)((containerWidth - scaleWidth) / 2);
                break;
            }
            switch (_vertAlign)
            {
            case 0:
                y = -(int)((containerHeight - scaleHeight) / 2);
                break;
            case 2:
                y = (int)((containerHeight - scaleHeight) / 2);
                break;
            }
            imgTrans.Children.Add(new TranslateTransform(x, y));
            tileImage.Transformation = new ImageTransformation(new MatrixTransform(imgTrans.Value)) { ContainerWidth = containerWidth, ContainerHeight = containerHeight };
            tileImage.DefaultTransform = false;
        }
        public void ApplyPreset(TileItem tileItem)
		{
			// Layout is refreshed first so the canvas size used as the container is current.
			tileItem.TileVisualHost.UpdateLayout();
			if (AppManager.Instance.ToolbarViewModel.TransformSeries)
			{
				foreach (var image in tileItem.TileControl.Images)
				{
					applyImagePreset(image, tileItem.CanvasWidth, tileItem.CanvasHeight);
				}
				foreach (var item in tileItem.TileControl.Items)
				{
					item.Draw(TileHostLayer.All);
				}
			}
			else
			{
				applyImagePreset(tileItem.Image, tileItem.CanvasWidth, tileItem.CanvasHeight);
				tileItem.Draw(TileHostLayer.All);
			}
		}
        #endregion

		/// <summary>
		/// Binds the preset to a tile; later property changes reapply to it, and null stops that.
		/// </summary>
		public void SetTile(TileItem tileItem)
		{
			_tileItem = tileItem;
		}

		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// The event is raised before the preset is reapplied to the bound tile.
		/// </summary>
		protected virtual void OnPropertyChanged(string propertyName)
		{
			var pch = PropertyChanged;
			if (pch != null)
			{
				pch(this, new PropertyChangedEventArgs(propertyName));
			}
			if (_tileItem != null)
			{
				ApplyPreset(_tileItem);
			}
		}

#region Fields
		private string _name;
		private int _brightness;
		private int _contrast;
		private bool _applyWindowLevel;
		private int _wlCenter;
		private int _wlWidth;
		private bool _isInvert;
		private int _zoomKind;
		/// <summary>
		/// Alignment defaults to centred and overlays to shown; ZoomKind 0 by default means trimmed
		/// fit.
		/// </summary>
		private int _horzAlign = 1;
		private int _vertAlign = 1;
		private bool _flipHorizontal;
		private bool _flipVertical;
		private int _rotate;
		private bool _showOverlays = true;
		private TileItem _tileItem;
#endregion
	}
}
