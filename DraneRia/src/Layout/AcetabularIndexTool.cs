/*
 * Drives an AcetabularIndexGraphTool from mouse input on a tile. A valid press creates the graph
 * tool at the pressed point, hooks its measurement event to the typing window and adds it to the
 * image source's GraphTools. Moves pass the pointer to SetEnd and redraw the tools layer. Each
 * release advances it with NextStep until it reports IsFinished, when it is left in the source as
 * a finished drawing. Cancel removes a tool that never finished.
 */
using System.Windows.Input;
using DraneRia.Images;

namespace DraneRia.Layout
{
   public class AcetabularIndexTool : InputTool
   {
      /// <summary>
      /// The graph tool being drawn; null between measurements, so a non-null value means a
      /// measurement is in progress.
      /// </summary>
      private AcetabularIndexGraphTool _graphTool;
      private readonly Cursor          _cursor;


      public AcetabularIndexTool()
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

         // A tool is created only on the first press; later presses do nothing here, because
         // releases advance the steps.
         if (_graphTool == null)
         {
            // Mouse positions go through the image's Transformation.OriginalPoint before the graph
            // tool gets them, as they do in every handler of this tool.
            _graphTool = new AcetabularIndexGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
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

         // A tool that reports itself invalid on release is removed by Cancel rather than
         // advanced.
         if (!_graphTool.IsValid)
         {
            Cancel();
            return;
         }

         _graphTool.NextStep(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
         if (_graphTool.IsFinished)
         {
            // The field is cleared and base.Cancel is called rather than this Cancel, so the
            // finished tool stays in GraphTools and the next press starts a new one.
            _graphTool = null;
            AppManager.Instance.AnnotationsVisibleUpdate(_tileItem.Image.ImageSource);
            base.Cancel();
         }

         else
         {
            _tileItem.Draw(TileHostLayer.Tools);
         }

         base.MouseButtonUp(tileItem, mouseArgs);
      }


      public override void Cancel()
      {
         // Only an unfinished tool is removed from the image source; finished ones stay.
         if (_graphTool != null && !_graphTool.IsFinished)
         {
            (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Remove(_graphTool);
            _tileItem.Draw(TileHostLayer.Tools);
         }

         _graphTool = null;

         base.Cancel();
      }


      /// <summary>
      /// Always turns on the toolbar's show-annotations option, with no MeasurementAsAnnotation
      /// check.
      /// </summary>
      public override bool Activate()
      {
         AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked = true;
         return true;
      }
   }
}
