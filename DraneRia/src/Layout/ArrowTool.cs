/*
 * Draws an arrow in one drag. A valid press creates an ArrowGraphTool at the pressed point and
 * adds it to the image source's GraphTools. Moves set its end and redraw the tools layer. The
 * release finishes it unless it is invalid. No measurement event is hooked, unlike the measuring
 * tools.
 */
using System.Windows.Input;
using DraneRia.Images;

namespace DraneRia.Layout
{
   public class ArrowTool : InputTool
   {
      private readonly Cursor          _cursor;
      private          ArrowGraphTool _graphTool;


      public ArrowTool()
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

         // Only the first press creates an arrow; a press while one is pending is ignored.
         if (_graphTool == null)
         {
            _graphTool = new ArrowGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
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

         // An invalid arrow on release is removed through Cancel.
         if (!_graphTool.IsValid)
         {
            Cancel();
            return;
         }

         // The arrow is finished on its first release. Clearing the field and calling base.Cancel,
         // not this Cancel, keeps it in GraphTools.
         _graphTool.Finish();
         _graphTool = null;
         AppManager.Instance.AnnotationsVisibleUpdate(_tileItem.Image.ImageSource);
         base.Cancel();
         base.MouseButtonUp(tileItem, mouseArgs);
      }


      public override void Cancel()
      {
         // Removes only an arrow that has not finished, then forgets it either way.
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
