/*
 * Draws an arrow annotation in one drag. A press creates it at the pressed point in original image
 * coordinates, moves set its end, and the release finishes it. An invalid arrow on release is
 * removed through Cancel. Unlike the measuring tools, no measurement handler is subscribed.
 */
using System.Windows;
using System.Windows.Input;
using DraneRia.Images;
using DraneRia.Layout.Controls;

namespace DraneRia.Layout.ToolManagment.Tools
{
  public class ArrowTool : InputTool
  {
    private ArrowGraphTool? _arrow;

    public ArrowTool()
    {
      DefCursor = new Cursor(Application.GetResourceStream(new System.Uri("Themes/cr_cross.cur", System.UriKind.Relative)).Stream);
      DownCursor = DefCursor;
    }

    public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
    {
      base.MouseButtonDown(tileItem, mouseArgs);
      if (!IsValidDraw)
        return;

      // A press while an arrow is still being drawn does not start another one.
      if (_arrow == null)
      {
        _arrow = new ArrowGraphTool(_tileItem!.Image!.ImageSource as ViewerDicomSource, _tileItem.Image!.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
        (_tileItem.Image.ImageSource as ViewerDicomSource)!.GraphTools.Add(_arrow);
        Handled = true;
        _tileItem.Cursor = DefCursor;
      }
    }

    public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
    {
      base.MouseTrack(tileItem, mouseArgs);
      if (!_sameTileControl || !IsValidDraw)
        return;

      if (_arrow != null)
      {
        _arrow.SetEnd(_tileItem!.Image!.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
        _tileItem.Draw(TileHostLayer.Tools);
      }
    }

    public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
    {
      if (_tileItem == null || _tileItem.Image == null || _arrow == null)
        return;

      // An arrow that is not valid when the button is released is removed instead of finished.
      if (!_arrow.IsValid)
      {
        Cancel();
        return;
      }

      _arrow.Finish();
      // The finished arrow stays in the image source's graph list. Clearing the reference lets the
      // next press start a new arrow.
      _arrow = null;
      AppManager.Instance.AnnotationsVisibleUpdate(false);
      _tileItem.Cursor = null;
      Handled = false;

      _tileItem.Cursor = null;

      base.MouseButtonUp(tileItem, mouseArgs);
    }

    public override void Cancel()
    {
      // Cleanup runs only while a drawing is in progress, so Cancel after a finished arrow leaves
      // that arrow in place.
      if (Handled)
      {
        if (_arrow != null)
        {
          (_tileItem!.Image!.ImageSource as ViewerDicomSource)!.GraphTools.Remove(_arrow);
          _arrow = null;
          _tileItem.Draw(TileHostLayer.Tools);
        }
        Handled = false;
        _tileItem!.Cursor = null;
      }

      base.Cancel();
    }

    public override bool Activate()
    {
      // Turns annotation display on for every activation, and activation always succeeds.
      AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked = true;
      return true;
    }
  }
}
