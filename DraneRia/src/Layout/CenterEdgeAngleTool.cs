/*
 * Builds a CenterEdgeAngleGraphTool from several clicks. The first valid press creates it, hooks
 * its measurement event and adds it to the image source's GraphTools. Each later press gives the
 * tool its next point with NextStep. Moves set its end and redraw the tools layer. On release, a
 * tool at Step 1 also advances with the release point. Once the tool reports IsFinished, it is
 * left in the source and the field is cleared. Cancel removes a tool that is not finished.
 */
using System.Windows.Input;
using DraneRia.Images;

namespace DraneRia.Layout
{
   public class CenterEdgeAngleTool : InputTool
   {
      private readonly Cursor                 _cursor;
      private          CenterEdgeAngleGraphTool _graphTool;


      public CenterEdgeAngleTool()
      {
         _cursor = new Cursor(System.Windows.Application.GetResourceStream(new System.Uri("Themes/cr_cross.cur", System.UriKind.Relative)).Stream);
      }


      public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
      {
         base.MouseButtonDown(tileItem, mouseArgs);
         if (!IsValidDraw)
         {
            return;
         }

         // The inherited IsActive flag is set on every valid press, whether it starts a tool or
         // adds a point.
         IsActive = true;

         if (_graphTool == null)
         {
            _graphTool = new CenterEdgeAngleGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
            _graphTool.MeasureEventHandler += AppManager.Instance.TypingWindow.MeasurementHandler;
            (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_graphTool);
            _tileItem.Cursor = _cursor;
            _tileItem.Draw(TileHostLayer.Tools);
         }
         else
         {
            // A press on a pending tool places its next point and redraws.
            _graphTool.NextStep(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
            _tileItem.Draw(TileHostLayer.Tools);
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

         _graphTool.SetEnd(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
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

         // Only at Step 1 does the release add a point; at other steps the next point comes from
         // the next press.
         if (_graphTool.Step == 1)
         {
            _graphTool.NextStep(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
            _tileItem.Draw(TileHostLayer.Tools);
         }

         // The finish check runs whether or not the release advanced the tool, so a press that
         // completed it is also handled here.
         if (_graphTool.IsFinished)
         {
            _graphTool = null;
            AppManager.Instance.AnnotationsVisibleUpdate(_tileItem.Image.ImageSource);
            // base.Cancel, not this Cancel, so the finished tool stays in GraphTools.
            base.Cancel();
         }

         base.MouseButtonUp(tileItem, mouseArgs);
      }


      public override void Cancel()
      {
         // Only an unfinished tool is removed from the image source.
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
         // Always turns on the toolbar's show-annotations option.
         AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked = true;
         return true;
      }
   }
}
