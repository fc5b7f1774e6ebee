/*
 * Adjusts brightness and contrast by dragging. Horizontal movement changes brightness and vertical
 * movement changes contrast, both scaled by the toolbar's delta setting. Changes are added to the
 * current image. When series transforms are on, the resulting absolute values are copied to every
 * other image in the tile control. The drag cursor is shown only between press and release.
 */
using System.Windows;
using System.Windows.Input;
using DraneRia.Layout.Controls;
using DraneRia.Layout.Elements;

namespace DraneRia.Layout.ToolManagment.Tools
{
  public class BrightnessContrastTool : InputTool
  {
    public BrightnessContrastTool()
    {
      DownCursor = new Cursor(Application.GetResourceStream(new System.Uri("Themes/cr_bright.cur", System.UriKind.Relative)).Stream);
      ContinuePlaying = true;
    }

    public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
    {
      base.MouseButtonDown(tileItem, mouseArgs);
      _tileItem!.Cursor = DownCursor;
    }

    public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
    {
      base.MouseButtonUp(tileItem, mouseArgs);
      _tileItem!.Cursor = null;
    }

    /// <summary>
    /// With append set, the values are added to the image's current settings. Otherwise they
    /// replace them outright, which is how the other images in a series are made to match.
    /// </summary>
    private static void ApplyImage(TileImage image, int brigtness, int contrast, bool append)
    {
      if (append)
      {
        image.Brightness += brigtness;
        image.Contrast += contrast;
      }
      else
      {
        image.Brightness = brigtness;
        image.Contrast = contrast;
      }
    }

    public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
    {
      base.MouseTrack(tileItem, mouseArgs);
      if (!_sameTileControl || !IsValidTool)
        return;

      Point point = mouseArgs.GetPosition(tileItem);
      // No movement since the last applied step means there is nothing to change.
      if (point == _startPoint)
        return;

      // With a delta of 1, moving from X 100 to 112 gives 12 / 5 = 2.4, truncated to +2
      // brightness. Contrast uses start minus current Y, so moving the mouse up raises contrast.
      double bdelta = ((point.X - _startPoint.X) / 5.0) * AppManager.Instance.ToolbarViewModel.BrightnessContrastDelta;
      double cdelta = ((_startPoint.Y - point.Y) / 5.0) * AppManager.Instance.ToolbarViewModel.BrightnessContrastDelta;

      ApplyImage(_tileItem!.Image!, (int)bdelta, (int)cdelta, true);
      if (AppManager.Instance.ToolbarViewModel.TransformSeries)
      {
        // Copies the edited image's final values instead of re-adding the deltas, so every image
        // in the control ends on the same brightness and contrast.
        foreach (TileImage image in _tileItem.TileControl!.Images)
        {
          if (image != _tileItem.Image)
            ApplyImage(image, _tileItem.Image!.Brightness, _tileItem.Image.Contrast, false);
        }
        foreach (TileItem ti in _tileItem.TileControl.Items)
          ti.Draw(TileHostLayer.Image);
      }
      else
        _tileItem.Draw(TileHostLayer.Image);

      // The start point moves only on an axis whose change was applied, so slow moves add up until
      // they reach a whole step.
      _startPoint = new Point((int)bdelta != 0 ? point.X : _startPoint.X, (int)cdelta != 0 ? point.Y : _startPoint.Y);
    }

    public override void Cancel()
    {
      // Only the cursor is reset. Brightness and contrast changes already applied are kept.
      if (_tileItem != null)
      {
        _tileItem.Cursor = null;
      }

      base.Cancel();
    }
  }
}
