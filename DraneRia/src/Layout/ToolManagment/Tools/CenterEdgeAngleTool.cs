/*
 * Draws a center-edge angle measurement, where both presses and releases can add points. The first
 * press creates the graph at the pressed point and subscribes the typing window's measurement
 * handler. Later presses pass their point to NextStep. A release adds a point only at step 1.
 * Moves keep updating the current end, and the graph is released once it reports it is finished.
 */
using System.Windows;
using System.Windows.Input;
using DraneRia.Images;
using DraneRia.Layout.Controls;

namespace DraneRia.Layout.ToolManagment.Tools
{
  public class CenterEdgeAngleTool : InputTool
  {
    private CenterEdgeAngleGraphTool? _graphTool;

    public CenterEdgeAngleTool()
    {
      DefCursor = new Cursor(Application.GetResourceStream(new System.Uri("Themes/cr_cross.cur", System.UriKind.Relative)).Stream);
      DownCursor = DefCursor;
    }

    public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
    {
      base.MouseButtonDown(tileItem, mouseArgs);
      if (!IsValidDraw)
        return;

      if (_graphTool == null)
      {
        _graphTool = new CenterEdgeAngleGraphTool(_tileItem!.Image!.ImageSource as ViewerDicomSource, _tileItem.Image!.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
        _graphTool.MeasureEventHandler += AppManager.Instance.TypingWindow.MeasurementHandler;
        (_tileItem.Image.ImageSource as ViewerDicomSource)!.GraphTools.Add(_graphTool);
        Handled = true;
        _tileItem.Cursor = DefCursor;
        _tileItem.Draw(TileHostLayer.Tools);
      }
      else
      {
        // Unlike the acetabular index tool, later presses add points here.
        _graphTool.NextStep(_tileItem!.Image!.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
        _tileItem.Draw(TileHostLayer.Tools);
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

      if (!_graphTool.IsValid)
      {
        Cancel();
        return;
      }

      // A release adds a point only at step 1. At other steps it just checks whether the graph has
      // finished.
      if (_graphTool.Step == 1)
      {
        _graphTool.NextStep(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
        _tileItem.Draw(TileHostLayer.Tools);
      }

      // Checked on every valid release, so finishing can happen right after the step-1 point or
      // after a later press has completed the graph.
      if (_graphTool.IsFinished)
      {
        _graphTool = null;
        AppManager.Instance.AnnotationsVisibleUpdate(false);
        _tileItem.Cursor = null;
        Handled = false;
      }

      base.MouseButtonUp(tileItem, mouseArgs);
    }

    public override void Cancel()
    {
      // Removes the unfinished graph from the image only when a drawing was started.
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
      // Turns annotation display on for every activation, and activation always succeeds.
      AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked = true;
      return true;
    }
  }
}
