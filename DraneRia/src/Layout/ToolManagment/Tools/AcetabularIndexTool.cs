/*
 * Draws an acetabular index measurement over several clicks. The first press creates the graph at
 * the pressed point in original image coordinates, adds it to the image source's graph list and
 * subscribes the typing window's measurement handler. Moves update the current end point, and each
 * release passes the point to NextStep until the graph reports it is finished. An invalid graph at
 * release time is removed through Cancel.
 */
using System.Windows;
using System.Windows.Input;
using DraneRia.Images;
using DraneRia.Layout.Controls;

namespace DraneRia.Layout.ToolManagment.Tools
{
  public class AcetabularIndexTool : InputTool
  {
    private AcetabularIndexGraphTool? _graphTool;

    public AcetabularIndexTool()
    {
      DefCursor = new Cursor(Application.GetResourceStream(new System.Uri("Themes/cr_cross.cur", System.UriKind.Relative)).Stream);
      DownCursor = DefCursor;
    }

    public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
    {
      base.MouseButtonDown(tileItem, mouseArgs);
      if (!IsValidDraw)
        return;

      // A press while a measurement is under way adds nothing. Later points come only from
      // releases.
      if (_graphTool == null)
      {
        _graphTool = new AcetabularIndexGraphTool(_tileItem!.Image!.ImageSource as ViewerDicomSource, _tileItem.Image!.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
        _graphTool.MeasureEventHandler += AppManager.Instance.TypingWindow.MeasurementHandler;
        (_tileItem.Image.ImageSource as ViewerDicomSource)!.GraphTools.Add(_graphTool);
        Handled = true;
        _tileItem.Cursor = DefCursor;
      }
    }

    public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
    {
      base.MouseTrack(tileItem, mouseArgs);
      if (!_sameTileControl || !IsValidDraw)
        return;

      if (_graphTool == null)
        return;

      _graphTool.SetEnd(_tileItem!.Image!.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
      _tileItem.Draw(TileHostLayer.Tools);
    }

    public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
    {
      if (_tileItem == null || _tileItem.Image == null || _graphTool == null)
        return;

      // An invalid graph is removed entirely by Cancel, not kept half drawn.
      if (!_graphTool.IsValid)
      {
        Cancel();
        return;
      }

      _graphTool.NextStep(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));

      // The finished graph stays in the source's graph list. Only the tool's reference is dropped,
      // so the next press starts a new measurement.
      if (_graphTool.IsFinished)
      {
        _graphTool = null;
        AppManager.Instance.AnnotationsVisibleUpdate(false);
        _tileItem.Cursor = null;
        Handled = false;
      }
      else
        _tileItem.Draw(TileHostLayer.Tools);

      base.MouseButtonUp(tileItem, mouseArgs);
    }

    public override void Cancel()
    {
      // Handled is true only between creating a graph and finishing or cancelling it, so cleanup
      // runs only for a drawing that was started.
      if (Handled)
      {
        if (_graphTool != null)
        {
          (_tileItem!.Image!.ImageSource as ViewerDicomSource)!.GraphTools.Remove(_graphTool);
          _graphTool = null;
          _tileItem.Draw(TileHostLayer.Tools);
        }
        Handled = false;
        _tileItem!.Cursor = null;
      }

      base.Cancel();
    }

    public override bool Activate()
    {
      // Turns annotation display on every time this tool is activated, and activation always
      // succeeds.
      AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked = true;
      return true;
    }
  }
}
