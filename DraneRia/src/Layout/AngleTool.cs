/*
 * Draws an AngleGraphTool with the mouse. A valid press creates it at the pressed point, hooks its
 * measurement event and adds it to the image source's GraphTools. The tool's SecondLine flag
 * chooses what moves follow: the middle point while it is false and the end point once it is true.
 * A release before SecondLine places the end at the release point. A release after it calls Finish
 * and leaves the angle in the source. Cancel removes an angle that is not finished.
 */
using System.Windows.Input;
using DraneRia.Images;

namespace DraneRia.Layout
{
   public class AngleTool : InputTool
   {
      private readonly Cursor          _cursor;
      private          AngleGraphTool  _graphTool;


      public AngleTool()
      {
         _cursor = new Cursor(System.Windows.Application.GetResourceStream(new System.Uri("Themes/cr_angle.cur", System.UriKind.Relative)).Stream);
      }


      public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
      {
         base.MouseButtonDown(tileItem, mouseArgs);
         if (!IsValidDraw)
         {
            return;
         }

         // A later press while an angle is pending creates nothing; the pending angle keeps taking
         // moves and releases.
         if (_graphTool == null)
         {
            _graphTool = new AngleGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
            _graphTool.MeasureEventHandler += AppManager.Instance.TypingWindow.MeasurementHandler;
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
            // Before the second line the pointer drags the middle point, and after it the end
            // point.
            if (_graphTool.SecondLine)
            {
               _graphTool.SetEnd(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
            }

            else
            {
               _graphTool.SetMiddle(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
            }

            _tileItem.Draw(TileHostLayer.Tools);
         }
      }


      public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
      {
         if (_tileItem == null || _tileItem.Image == null || _graphTool == null)
         {
            return;
         }

         // An invalid angle on release is dropped through Cancel.
         if (!_graphTool.IsValid)
         {
            Cancel();
            return;
         }

         // With SecondLine set, the release completes the angle. Otherwise the release point
         // becomes the end, and the angle stays pending for the next press and release.
         if (_graphTool.SecondLine)
         {
            // Finish is called here, then the field is cleared and base.Cancel runs rather than
            // this Cancel, so the finished angle is not removed from GraphTools.
            _graphTool.Finish();
            _graphTool = null;
            AppManager.Instance.AnnotationsVisibleUpdate(_tileItem.Image.ImageSource);
            base.Cancel();
         }

         else
         {
            _graphTool.SetEnd(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
         }

         base.MouseButtonUp(tileItem, mouseArgs);
      }


      public override void Cancel()
      {
         // Only an unfinished angle is taken out of the image source before the field is cleared.
         if (_graphTool != null && !_graphTool.IsFinished)
         {
            (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Remove(_graphTool);
            _tileItem.Draw(TileHostLayer.Tools);
         }

         _graphTool = null;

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
   }
}
