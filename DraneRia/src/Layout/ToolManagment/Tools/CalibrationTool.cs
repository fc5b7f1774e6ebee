/*
 * Calibrates an image from a line of known length. A press first removes any existing calibration,
 * then starts a new line at the pressed point. Moves set the line's end. On release, a modal
 * dialog asks for the real length and unit. Confirming sets the source's calibration and labels
 * the line, then switches to the ruler tool. Dismissing the dialog, or an invalid line, removes
 * the line through Cancel.
 */
using System.Windows;
using System.Windows.Input;
using DraneRia.Forms;
using DraneRia.Images;
using DraneRia.Layout.Controls;

namespace DraneRia.Layout.ToolManagment.Tools
{
  public class CalibrationTool : InputTool
  {
    private CalibrationGraphTool? _graphTool;
    private CalibrationDialog? _dialog;

    public CalibrationTool()
    {
      DefCursor = new Cursor(Application.GetResourceStream(new System.Uri("Themes/cr_ruler.cur", System.UriKind.Relative)).Stream);
      DownCursor = DefCursor;
    }

    public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
    {
      base.MouseButtonDown(tileItem, mouseArgs);
      if (!IsValidDraw)
        return;

      if (_graphTool == null)
      {
        var pos = _tileItem!.Image!.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem));
        // Clears the image's previous calibration before the new line is added.
        new DeleteCalibrationTool().Apply(_tileItem);
        _graphTool = new CalibrationGraphTool(_tileItem.Image!.ImageSource as ViewerDicomSource, pos);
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

      if (_graphTool != null)
      {
        _graphTool.SetEnd(_tileItem!.Image!.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
        _tileItem.Draw(TileHostLayer.Tools);
      }
    }

    public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
    {
      if (_tileItem == null || _tileItem.Image == null || _graphTool == null)
        return;

      var source = _tileItem.Image.ImageSource as ViewerDicomSource;
      // A line that is not valid, or an image without a DICOM source, cannot be calibrated, so the
      // drawing is discarded.
      if (!_graphTool.IsValid || source == null)
      {
        Cancel();
        return;
      }

      base.MouseButtonUp(tileItem, mouseArgs);

      _dialog = new CalibrationDialog
      {
        Owner = AppManager.Instance.LastActiveWorkspace
      };
      // Tool windows are switched off while the modal dialog is open and switched back on after
      // both the confirm and the discard path.
      AppManager.Instance.SetToolWindows(false);
      // _graphTool is checked again because Cancel closes the dialog and clears the line. In that
      // case confirming no longer applies.
      if (_dialog.ShowDialog() == true && _graphTool != null)
      {
        _graphTool.Text = _dialog.Value.ToString() + _dialog.Unit;
        // PixelRatio is the entered length divided by the drawn line length. For example, a value
        // of 50 over a line of 200 gives 0.25 per unit of line length.
        source.Calibration = new DicomCalibration
        {
          PixelRatio = _dialog.Value / _graphTool.LineLength(),
          Unit = _dialog.Unit,
        };
        _graphTool.Finish();
        _graphTool = null;
        AppManager.Instance.AnnotationsVisibleUpdate(false);
        _tileItem.Cursor = null;
        Handled = false;
        // After a successful calibration, the ruler tool is selected so measuring can start at
        // once.
        AppManager.Instance.ToolManager.RulerTool.Selected = true;
      }
      else
        Cancel();
      AppManager.Instance.SetToolWindows(true);
      _dialog = null;
    }

    public override void Cancel()
    {
      if (Handled)
      {
        if (_graphTool != null)
        {
          if (_tileItem!.Image != null)
          {
            var source = _tileItem.Image.ImageSource as ViewerDicomSource;
            if (source != null)
              source.GraphTools.Remove(_graphTool);
          }
          // A Cancel arriving while the dialog is still shown also closes the dialog.
          if (_dialog != null && _dialog.IsVisible)
          {
            _dialog.Close();
            _dialog = null;
          }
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
      if (GraphTool.MeasurementAsAnnotation)
        AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked = true;
      return true;
    }
  }
}
