/*
 * Draws a CobbAngleGraphTool as two lines. A valid press creates it at the pressed point with
 * _lineIndex 0, hooks its measurement event and adds it to the image source's GraphTools. Moves
 * set the first line's end until the first release sets _lineIndex to 1. The next press passes its
 * point to SetSecondEnd, and moves update the second end while the tool reports SecondLine. A
 * release with SecondLine set finishes the tool and leaves it in the source.
 */
using System.Windows.Input;
using DraneRia.Images;

namespace DraneRia.Layout
{
   public class CobbAngleTool : InputTool
   {
      private readonly Cursor           _cursor;
      private          CobbAngleGraphTool _graphTool;
      /// <summary>
      /// 0 while the first line is being drawn, 1 after its first release; it is reset whenever a
      /// new tool is created.
      /// </summary>
      private          int                _lineIndex;


      public CobbAngleTool()
      {
         _lineIndex = 0;
         _cursor = new Cursor(System.Windows.Application.GetResourceStream(new System.Uri("Themes/cr_angle.cur", System.UriKind.Relative)).Stream);
      }


      public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
      {
         base.MouseButtonDown(tileItem, mouseArgs);
         if (!IsValidDraw)
         {
            return;
         }

         if (_graphTool == null)
         {
            _graphTool = new CobbAngleGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
            _graphTool.MeasureEventHandler += AppManager.Instance.TypingWindow.MeasurementHandler;
            (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_graphTool);
            _tileItem.Cursor = _cursor;
            _lineIndex       = 0;
         }

         else
         {
            // A press on a pending tool gives its point to SetSecondEnd, which is how the second
            // line begins.
            _graphTool.SetSecondEnd(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
         }
      }


      public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
      {
         base.MouseTrack(tileItem, mouseArgs);
         if (!_sameTileControl || !IsValidDraw)
         {
            return;
         }

         if (_graphTool == null)
         {
            return;
         }

         // After the first release and before SecondLine is true, moves change no point and only
         // redraw.
         if (_lineIndex == 0)
         {
            _graphTool.SetFirstEnd(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
         }

         else if (_graphTool.SecondLine)
         {
            _graphTool.SetSecondEnd(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
         }

         _tileItem.Draw(TileHostLayer.Tools);
      }


      public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
      {
         if (_tileItem == null || _tileItem.Image == null || _graphTool == null)
         {
            return;
         }

         if (!_graphTool.IsValid)
         {
            Cancel();
            return;
         }

         // Without SecondLine, the release only switches tracking away from the first line, and
         // the tool stays pending.
         if (_graphTool.SecondLine)
         {
            _graphTool.Finish();
            _graphTool = null;
            AppManager.Instance.AnnotationsVisibleUpdate(_tileItem.Image.ImageSource);
            // base.Cancel, not this Cancel, so the finished tool stays in GraphTools.
            base.Cancel();
         }

         else
         {
            _lineIndex = 1;
         }

         base.MouseButtonUp(tileItem, mouseArgs);
      }


      public override void Cancel()
      {
         // Only an unfinished tool is removed; _lineIndex is left as is until the next tool is
         // created.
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
