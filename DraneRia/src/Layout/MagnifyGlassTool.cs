/*
 * Shows a magnifying glass that follows the mouse while a button is held. It centres a square
 * border on the cursor over the whole tile screen and finds the tile under the cursor. It then
 * crops the matching part of that tile's frame and draws it enlarged by the ratio, with the
 * image's flip and rotation and its brightness, contrast and negative settings. Ratio and size are
 * clamped, saved to the workarea configuration and announced through PropertyChanged. The wheel
 * changes the ratio, and release or Cancel hides the glass and restores the screen cursor.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using DraneRia.Images;

namespace DraneRia.Layout
{
    public class MagnifyGlassTool : InputTool, INotifyPropertyChanged
    {
        /// <summary>
        /// One effect instance reused on every redraw; its values are copied from the image being
        /// magnified.
        /// </summary>
        private BrightContrastEffect _brightContrastEffect;

        /// <summary>
        /// Zoom factor, read from configuration with a default of 2. The Ratio setter keeps it
        /// within 2 to 10, but the value read here is stored without clamping.
        /// </summary>
        public int _ratio;
        /// <summary>
        /// Side length of the square glass, default 300; the Size setter keeps it within 200 to
        /// 800.
        /// </summary>
        public int _size;

        public event PropertyChangedEventHandler PropertyChanged;

        public MagnifyGlassTool()
        {
            _ratio = WorkareaConfigManager.ReadIntParam("MagnifyGlassRatio", 2);
            _size = WorkareaConfigManager.ReadIntParam("MagnifyGlassSize", 300);
            _brightContrastEffect = new BrightContrastEffect();
        }

        public int Ratio
        {
            get
            {
                return this._ratio;
            }
            set
            {
                // Out-of-range values are clamped rather than rejected: 15 becomes 10 and 0
                // becomes 2.
                if (value < 2)
                    value = 2;
                else if (value > 10)
                    value = 10;
                // Only a real change is saved and announced, so wheel ticks past a limit write
                // nothing.
                if (_ratio != value)
                {
                    _ratio = value;
                    WorkareaConfigManager.SaveStringParam("MagnifyGlassRatio", _ratio.ToString());
                    OnPropertyChanged("Ratio");
                }
            }
        }

        public int Size
        {
            get
            {
                return this._size;
            }
            set
            {
                // Clamped like Ratio: 1000 becomes 800 and 50 becomes 200.
                if (value < 200)
                    value = 200;
                else if (value > 800)
                    value = 800;
                if (_size != value)
                {
                    _size = value;
                    WorkareaConfigManager.SaveStringParam("MagnifyGlassSize", _size.ToString());
                    OnPropertyChanged("Size");
                }
            }
        }

        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            base.MouseButtonDown(tileItem, mouseArgs);
            // The cursor is hidden over the whole screen while the glass is shown.
            _tileItem.TileControl.TileScreen.Cursor = Cursors.None;
            // The border is made visible only when drawing succeeds, which fails only when
            // IsValidTool is false.
            if (this.DrawMagnify(tileItem, true, mouseArgs))
                _tileItem.TileControl.TileScreen.MagnifyBorder.Visibility = Visibility.Visible;
        }

        public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            HideGlass();
            _tileItem.TileControl.TileScreen.Cursor = null;
            this.Cancel();
            base.MouseButtonUp(tileItem, mouseArgs);
        }

        public override bool MouseWheel(TileItem tileItem, MouseWheelEventArgs mouseArgs)
        {
            // Each wheel event changes the ratio by exactly one, whatever the delta size. The
            // setter clamps the result, and the glass is redrawn with a new label.
            Ratio = Ratio + (mouseArgs.Delta > 0 ? 1 : -1);
            this.DrawMagnify(tileItem, true, mouseArgs);
            return true;
        }

        private void HideGlass()
        {
            _tileItem.TileControl.TileScreen.MagnifyBorder.Visibility = Visibility.Hidden;
        }

        private void DrawRatioLabel(VisualHost magnifyCanvas)
        {
            // The label goes into the canvas's separate text drawing. MouseTrack redraws without
            // the label, so the last label drawn stays visible.
            System.Windows.Media.DrawingContext context = magnifyCanvas.GetTextDrawing().RenderOpen();
            FormattedText formatText = new FormattedText("×" + _ratio.ToString(), System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, GraphTool.DefaultTypeface, 11.0, Brushes.White);
            // Bottom-right corner, padded 4 units horizontally and lifted 1 unit off the bottom
            // edge.
            Rect rect = new Rect(magnifyCanvas.ActualWidth - formatText.Width - 4.0, magnifyCanvas.ActualHeight - formatText.Height - 1.0, formatText.Width + 4.0, formatText.Height);
            context.PushOpacity(0.5);
            context.DrawRectangle(Brushes.Black, null, rect);
            context.Pop();
            context.DrawText(formatText, new Point(rect.Left + 2.0, rect.Top));
            context.Close();
        }

        private bool DrawMagnify(TileItem tileItem, bool drawRatio, MouseEventArgs mouseArgs)
        {
            // Cursor position in tile-screen coordinates, because the glass is placed on the
            // screen and can pass over any tile.
            Point point = tileItem.TranslatePoint(mouseArgs.GetPosition(tileItem), tileItem.TileControl.TileScreen);
            if (!IsValidTool)
                return false;
            Border magnifyBorder = tileItem.TileControl.TileScreen.MagnifyBorder;
            VisualHost magnifyCanvas = tileItem.TileControl.TileScreen.MagnifyCanvas;
            magnifyBorder.Width = _size;
            magnifyBorder.Height = _size;
            // Centres the border on the cursor: with size 300 and the cursor at (500, 400), the
            // top-left goes to (350, 250).
            magnifyBorder.SetValue(Canvas.TopProperty, point.Y - magnifyBorder.Height / 2.0);
            magnifyBorder.SetValue(Canvas.LeftProperty, point.X - magnifyBorder.Width / 2.0);
            // Layout is updated so that the canvas's ActualWidth and ActualHeight match the new
            // size before they set the crop size.
            magnifyBorder.UpdateLayout();
            TileItem destinationItem = null;
            // Searches every tile of every control on the screen for the one whose canvas
            // rectangle contains the cursor, so the glass shows whichever tile is under the
            // pointer, not only the pressed one.
            foreach (TileControl c1 in _tileItem.TileControl.TileScreen.Items)
            {
                foreach (TileItem c2 in c1.Items)
                {
                    Point p = c2.TranslatePoint(new Point(0.0, 0.0), tileItem.TileControl.TileScreen);
                    if (point.X >= p.X && point.Y >= p.Y)
                    {
                        p = c2.TranslatePoint(new Point(c2.CanvasWidth, c2.CanvasHeight), tileItem.TileControl.TileScreen);
                        if (point.X <= p.X && point.Y <= p.Y)
                        {
                            destinationItem = c2;
                            break;
                        }
                    }
                }
                if (destinationItem != null)
                    break;
            }
            // The image drawing is reopened on each call, so the glass is left empty when no tile
            // or image is under the cursor.
            System.Windows.Media.DrawingVisual imageVisual = magnifyCanvas.GetImageDrawing();
            System.Windows.Media.DrawingContext imageContext = imageVisual.RenderOpen();
            if (destinationItem != null && destinationItem.Image != null)
            {
                TileImage image = destinationItem.Image;
                BitmapSource frame = image.Frame;
                System.Windows.Media.Matrix toImage = image.Transformation.Value;
                // Rotation in degrees, taken from the matrix: M21 = 1 and M11 = 0 give 90. It is
                // used only to decide whether width and height swap.
                int rotation = (int)Math.Round(Math.Atan2(toImage.M21, toImage.M11) * 180.0 / Math.PI);
                // The cursor is mapped from the screen into the destination tile, then into
                // original image coordinates.
                Point point2 = image.Transformation.OriginalPoint(destinationItem.TileControl.TileScreen.TranslatePoint(point, destinationItem));
                // the tranformation matrix is calculated from logical pixels but the original point is in device pixels,
                // so we have to convert from logical to device pixels
                point2.X *= (frame.DpiX / 96.0);
                point2.Y *= (frame.DpiY / 96.0);

                Rect bounds;
                // Half the crop size in frame pixels: half the canvas, converted to device pixels
                // and divided by the display scale and the ratio. A 300-wide canvas at 96 dpi,
                // scale 1 and ratio 2 gives 75, so the crop is 150 pixels wide.
                double width = magnifyCanvas.ActualWidth / 2.0 * (frame.DpiX / 96.0) / image.Scale / _ratio;
                double height = magnifyCanvas.ActualHeight / 2.0 * (frame.DpiY / 96.0) / image.Scale / _ratio;
                // At 90 or 270 degrees the crop's width and height swap, so after rotation it
                // still matches the canvas.
                if (rotation % 180 == 0)
                    bounds = new Rect((int)(point2.X - width), (int)(point2.Y - height),
                        (int)(2.0 * width), (int)(2.0 * height));
                else
                    bounds = new Rect((int)(point2.X - height), (int)(point2.Y - width),
                        (int)(2.0 * height), (int)(2.0 * width));
                // The unclipped size and corner are kept to work out later how much of the crop
                // fell outside the frame.
                double finalWidth = bounds.Width;
                double finalHeight = bounds.Height;
                Point boundsTopLeft = bounds.TopLeft;
                // Clipped to the frame, so near an edge only part of the glass has image content.
                bounds.Intersect(new Rect(0, 0, frame.PixelWidth, frame.PixelHeight));
                // When the crop lies wholly outside the frame nothing is drawn, and the glass
                // stays empty.
                if (bounds.Width > 0 && bounds.Height > 0)
                {
                    CroppedBitmap clone = new CroppedBitmap(frame, new Int32Rect((int)bounds.Left, (int)bounds.Top, (int)bounds.Width, (int)bounds.Height));
                    DrawingGroup drawingGroup = new System.Windows.Media.DrawingGroup();
                    drawingGroup.Children.Add(new System.Windows.Media.ImageDrawing(clone, new Rect(0.0, 0.0, clone.Width, clone.Height)));
                    // Scale is removed, then each matrix element is rounded to -1, 0 or 1, which
                    // keeps only flips and right-angle rotation. Offsets are zeroed, so the crop
                    // is reoriented without being moved: at scale 2 with no rotation, M11 of 2
                    // becomes 1.
                    toImage.Scale(1.0 / image.Scale, 1.0 / image.Scale);
                    int integer = (int)Math.Round(toImage.M11);
                    toImage.M11 = integer < 0 ? -1.0 : integer > 0 ? 1.0 : 0.0;
                    integer = (int)Math.Round(toImage.M12);
                    toImage.M12 = integer < 0 ? -1.0 : integer > 0 ? 1.0 : 0.0;
                    integer = (int)Math.Round(toImage.M21);
                    toImage.M21 = integer < 0 ? -1.0 : integer > 0 ? 1.0 : 0.0;
                    integer = (int)Math.Round(toImage.M22);
                    toImage.M22 = integer < 0 ? -1.0 : integer > 0 ? 1.0 : 0.0;
                    toImage.OffsetX = 0.0;
                    toImage.OffsetY = 0.0;
                    drawingGroup.Transform = new System.Windows.Media.MatrixTransform(toImage);
                    // Size in canvas units of the strip lost to clipping: missing frame pixels
                    // converted back through dpi, scale and ratio. A crop starting at x = -20 at
                    // 96 dpi, scale 1 and ratio 2 loses 20 pixels, a 40-unit strip.
                    bounds = new Rect(boundsTopLeft.X < 0.0 ? magnifyCanvas.ActualWidth - clone.Width : 0.0,
                        boundsTopLeft.Y < 0.0 ? magnifyCanvas.ActualHeight - clone.Height : 0.0,
                        (finalWidth - bounds.Width) * 96.0 / clone.DpiX * image.Scale * _ratio,
                        (finalHeight - bounds.Height) * 96.0 / clone.DpiY * image.Scale * _ratio);
                    // The strip is reoriented with the same flip and rotation, then moved to the
                    // origin, because only its size is used.
                    bounds = drawingGroup.Transform.TransformBounds(bounds);
                    bounds.Offset(-bounds.Left, -bounds.Top);
                    // The unclipped corner is reoriented too. A negative coordinate then shows on
                    // which displayed side the crop ran past the frame.
                    boundsTopLeft = drawingGroup.Transform.Transform(boundsTopLeft);
                    // What remains is the area the image fills. It is pushed right or down by the
                    // strip's size when the missing part lies left or above, so the blank strip
                    // sits beyond the frame edge.
                    bounds.Width = magnifyCanvas.ActualWidth - bounds.Width;
                    bounds.Height = magnifyCanvas.ActualHeight - bounds.Height;
                    if (boundsTopLeft.X < 0.0)
                        bounds.Offset(magnifyCanvas.ActualWidth - bounds.Width, 0.0);
                    if (boundsTopLeft.Y < 0.0)
                        bounds.Offset(0.0, magnifyCanvas.ActualHeight - bounds.Height);
                    // The reoriented crop is stretched into that area, which produces the
                    // enlargement by the ratio.
                    imageContext.DrawImage(new DrawingImage(drawingGroup), bounds);
                    // Brightness, contrast and negative are applied as an effect on the whole
                    // image drawing, not written into the crop.
                    _brightContrastEffect.Brightness = image.Brightness;
                    _brightContrastEffect.Contrast = image.Contrast;
                    _brightContrastEffect.Invert = image.Negative;
                    imageVisual.Effect = _brightContrastEffect;
                    if (drawRatio)
                        DrawRatioLabel(magnifyCanvas);
                }
            }
            imageContext.Close();
            // Returns true even when nothing was drawn.
            return true;
        }

        public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
        {
            base.MouseTrack(tileItem, mouseArgs);
            this.DrawMagnify(tileItem, false, mouseArgs);
        }

        public override void Cancel()
        {
            // Skipped when no tile has been set.
            if (_tileItem != null)
            {
                HideGlass();
                _tileItem.TileControl.TileScreen.Cursor = null;
            }
            base.Cancel();
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local before the null check, so an unsubscribe between
            // the check and the call cannot leave a null delegate.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
