/*
 * Changes brightness and contrast by dragging on a tile. Horizontal distance drives brightness and
 * vertical distance drives contrast, each scaled by the toolbar's BrightnessContrastDelta. The
 * start point moves forward after each applied step, so every move adds to the current values.
 * With TransformSeries on, the current image's new values are copied to every other image of the
 * tile control, and all its items are redrawn.
 */
using System.Windows.Input;

namespace DraneRia.Layout
{
   public class BrightnessContrastTool : InputTool
   {
      private readonly Cursor _cursor;


      public BrightnessContrastTool()
      {
         _cursor         = new Cursor(System.Windows.Application.GetResourceStream(new System.Uri("Themes/cr_bright.cur", System.UriKind.Relative)).Stream);
         ContinuePlaying = true;
      }


      public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
      {
         base.MouseButtonDown(tileItem, mouseArgs);
         _tileItem.Cursor = _cursor;
      }


      public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
      {
         // A release ends the drag through the inherited Cancel before the base release handler
         // runs.
         Cancel();
         base.MouseButtonUp(tileItem, mouseArgs);
      }


      /// <summary>
      /// With append the arguments are added to the image's current values; otherwise they replace
      /// them.
      /// </summary>
      private void ApplyImage(TileImage image, int brigtness, int contrast, bool append)
      {
         if (append)
         {
            image.Brightness += brigtness;
            image.Contrast   += contrast;
         }

         else
         {
            image.Brightness = brigtness;
            image.Contrast   = contrast;
         }
      }


      public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
      {
         base.MouseTrack(tileItem, mouseArgs);

         if (!_sameTileControl || !IsValidTool)
         {
            return;
         }

         System.Windows.Point position = mouseArgs.GetPosition(tileItem);
         // No movement since the last applied step means nothing changes.
         if (position == _startPoint)
         {
            return;
         }

         // Every 5 pixels of rightward movement counts as one step times the delta. For example,
         // 12 pixels right with a delta of 2 gives 12 / 5 * 2 = 4.8, which the int cast below
         // truncates to 4. Leftward movement gives negative values.
         double brigtness = (position.X - _startPoint.X) / 5.0 * AppManager.Instance.ToolbarViewModel.BrightnessContrastDelta;

         // The Y difference is start minus current, so moving up raises contrast and moving down
         // lowers it.
         double contrast = (_startPoint.Y - position.Y) / 5.0 * AppManager.Instance.ToolbarViewModel.BrightnessContrastDelta;
         // Below one whole step the start is kept, so slow moves add up until they change a value.
         if ((int)brigtness == 0 && (int)contrast == 0)
         {
            return;
         }
         // Only the current image gets the deltas added.
         ApplyImage(_tileItem.Image, (int)brigtness, (int)contrast, true);

         if (AppManager.Instance.ToolbarViewModel.TransformSeries)
         {
            foreach (TileImage image in _tileItem.TileControl.Images)
            {
               if (image != _tileItem.Image)
               {
                  // Other images receive the current image's resulting absolute values, so the
                  // whole series ends up matching it instead of each image shifting by the same
                  // amount.
                  ApplyImage(image, _tileItem.Image.Brightness, _tileItem.Image.Contrast, false);
               }
            }

            foreach (TileItem item in _tileItem.TileControl.Items)
            {
               item.Draw(TileHostLayer.Image);
            }
         }

         else
         {
            _tileItem.Draw(TileHostLayer.Image);
         }

         // The start point moves only after a change was applied, so the next step is measured
         // from here.
         _startPoint = position;
      }
   }
}
