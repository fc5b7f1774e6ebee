/*
 * Sets an image's calibration from a drawn line. A valid press runs a DeleteCalibrationTool on the
 * tile and creates a CalibrationGraphTool at the pressed point. Moves set its end. On release a
 * modal CalibrationDialog asks for a value and unit. If the dialog is confirmed, the line is
 * labelled, the image source gets a DicomCalibration whose PixelRatio is the entered value divided
 * by the line length, and the ruler tool is selected. Otherwise the line is removed.
 */
using System.Windows;
using System.Windows.Input;
using DraneRia.Forms;
using DraneRia.Images;

namespace DraneRia.Layout
{
   public class CalibrationTool : InputTool
   {
      #region members

      private readonly Cursor              _cursor;
      private          CalibrationGraphTool _graphTool;
      /// <summary>
      /// The open dialog, kept so Cancel can close it while it is showing.
      /// </summary>
      private          CalibrationDialog    _dialog;

      #endregion


      #region constructor

      public CalibrationTool()
      {
         _cursor = new Cursor(Application.GetResourceStream(new System.Uri("Themes/cr_ruler.cur", System.UriKind.Relative)).Stream);
      }

      #endregion


      #region public

      public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
      {
         base.MouseButtonDown(tileItem, mouseArgs);
         if (!IsValidDraw)
         {
            return;
         }

         if (_graphTool == null)
         {
            Point position = _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem));

            // The position is read before DeleteCalibrationTool runs, and the new line is added
            // only after that tool has been applied.
            new DeleteCalibrationTool().Apply(_tileItem);

            _graphTool = new CalibrationGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, position);
            (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_graphTool);
            _tileItem.Cursor = _cursor;
         }
      }


      public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
      {
         base.MouseTrack(tileItem, mouseArgs);
         if (!_sameTileControl || !IsValidDraw)
         {
            return;
         }

         if (_graphTool != null)
         {
            _graphTool.SetEnd(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
            _tileItem.Draw(TileHostLayer.Tools);
         }
      }


      public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
      {
         if (_tileItem == null || _tileItem.Image == null || _graphTool == null)
         {
            return;
         }

         ViewerDicomSource image = _tileItem.Image.ImageSource as ViewerDicomSource;
         // The cast yields null for a source that is not a ViewerDicomSource; then there is
         // nowhere to store a calibration, so the line is dropped.
         if (!_graphTool.IsValid || image == null)
         {
            Cancel();
            return;
         }

         // The base release handler runs before the dialog opens here, not at the end as in the
         // other tools.
         base.MouseButtonUp(tileItem, mouseArgs);

         _dialog = new CalibrationDialog();
         _dialog.Owner = (Window)AppManager.Instance.LastActiveWorkspace;
         // Tool windows are switched off for the modal dialog and switched back on afterwards, on
         // both the confirm and cancel paths.
         AppManager.Instance.SetToolWindows(false, true);

         // _graphTool is checked again because Cancel can run while the dialog is open, which
         // closes the dialog and clears the field.
         if (_dialog.ShowDialog() == true && _graphTool != null)
         {
            _graphTool.Text = _dialog.Value + _dialog.Unit;
            // For example, an entered value of 50 over a LineLength() of 200 gives a PixelRatio of
            // 0.25, and the line's text becomes "50" followed by the unit.
            image.Calibration = new DicomCalibration { PixelRatio = _dialog.Value / _graphTool.LineLength(), Unit = _dialog.Unit };

            _graphTool.Finish();
            _graphTool = null;
            AppManager.Instance.AnnotationsVisibleUpdate(_tileItem.Image.ImageSource);
            // base.Cancel, not this Cancel, so the confirmed line stays in GraphTools.
            base.Cancel();

            AppManager.Instance.ToolManager.RulerTool.Selected = true;
         }

         else
         {
            Cancel();
         }

         AppManager.Instance.SetToolWindows(true, true);
         _dialog = null;
      }


      public override void Cancel()
      {
         // Unlike the other drawing tools, this removes the line whether it is finished or not. A
         // confirmed line is safe from this because the field was already cleared.
         if (_graphTool != null)
         {
            if (_tileItem.Image != null)
            {
               ViewerDicomSource image = _tileItem.Image.ImageSource as ViewerDicomSource;
               if (image != null)
               {
                  image.GraphTools.Remove(_graphTool);
               }
            }

            // Closes the dialog only if it is still showing.
            if (_dialog != null && _dialog.IsVisible)
            {
               _dialog.Close();
               _dialog = null;
            }

            _graphTool = null;
            _tileItem.Draw(TileHostLayer.Tools);
         }

         base.Cancel();
      }


      public override bool Activate()
      {
         // Annotations are switched on only when GraphTool.MeasurementAsAnnotation is set.
         if (GraphTool.MeasurementAsAnnotation)
         {
            AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked = true;
         }

         return true;
      }

      #endregion
   }
}
