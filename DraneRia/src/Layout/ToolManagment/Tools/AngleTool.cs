/*
 * Draws a two-line angle measurement. A press creates the graph at the pressed point and
 * subscribes the typing window's measurement handler. While SecondLine is false, moves set the
 * middle point and a release sets the end. Once SecondLine is true, moves set the end and the next
 * release finishes the graph. An invalid graph at release time is removed through Cancel.
 */
using System.Windows;
using System.Windows.Input;
using DraneRia.Images;
using DraneRia.Layout.Controls;

namespace DraneRia.Layout.ToolManagment.Tools
{
  public class AngleTool : InputTool
  {
    private AngleGraphTool? _angle;

    public AngleTool()
    {
      DefCursor = new Cursor(Application.GetResourceStream(new System.Uri("Themes/cr_angle.cur", System.UriKind.Relative)).Stream);
      DownCursor = DefCursor;
    }

    public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
    {
      base.MouseButtonDown(tileItem, mouseArgs);
      if (!IsValidDraw)
        return;

      // Presses during a drawing in progress are ignored. Points after the first come from moves
      // and releases.
      if (_angle == null)
      {
        _angle = new AngleGraphTool(_tileItem!.Image!.ImageSource as ViewerDicomSource, _tileItem.Image!.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
        _angle.MeasureEventHandler += AppManager.Instance.TypingWindow.MeasurementHandler;
        (_tileItem.Image.ImageSource as ViewerDicomSource)!.GraphTools.Add(_angle);
        Handled = true;
        _tileItem.Cursor = DefCursor;
      }
    }

    public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
    {
      base.MouseTrack(tileItem, mouseArgs);
      if (!_sameTileControl || !IsValidDraw)
        return;

      if (_angle != null)
      {
        // The same mouse movement drives a different point depending on which line is being drawn.
        if (_angle.SecondLine)
          _angle.SetEnd(_tileItem!.Image!.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
        else
          _angle.SetMiddle(_tileItem!.Image!.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
        _tileItem.Draw(TileHostLayer.Tools);
      }
    }

    public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
    {
      if (_tileItem == null || _tileItem.Image == null || _angle == null)
        return;

      if (!_angle.IsValid)
      {
        Cancel();
        return;
      }

      // Only a release made while SecondLine is true finishes the angle. An earlier release just
      // fixes the end of the current line.
      if (_angle.SecondLine)
      {
        _angle.Finish();
        _angle = null;
        AppManager.Instance.AnnotationsVisibleUpdate(false);
        _tileItem.Cursor = null;
        Handled = false;
      } 
      else
        _angle.SetEnd(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));

      base.MouseButtonUp(tileItem, mouseArgs);
    }

    public override void Cancel()
    {
      if (Handled)
      {
        // Removes the unfinished angle from the image so nothing partial stays drawn.
        if (_angle != null)
        {
          (_tileItem!.Image!.ImageSource as ViewerDicomSource)!.GraphTools.Remove(_angle);
          _angle = null;
          _tileItem.Draw(TileHostLayer.Tools);
        }
        Handled = false;
        _tileItem!.Cursor = null;
      }

      base.Cancel();
    }

    public override bool Activate()
    {
      // Annotation display is turned on only when measurements are shown as annotations.
      // Activation always succeeds.
      if (GraphTool.MeasurementAsAnnotation)
        AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked = true;
      return true;
    }
  }
}
