/*
 * Scrolls a tile control one step for each mouse-drag movement past a distance threshold. It
 * passes +1 to AppManager.Scroll for right or down movement and -1 for left or up, whichever axis
 * moved more.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace DraneRia.Layout
{
  public class StackSeriesTool : InputTool
  {
    private readonly Cursor _cursor;
    public StackSeriesTool()
    {
      var info = Application.GetResourceStream(new Uri("Themes/cr_stack.cur", UriKind.Relative));
      this._cursor = new Cursor(info.Stream);
      ContinuePlaying = true;
    }

    /// <summary>
    /// Same slider-indexed thresholds as the frame tool: slider 1 gives 110, slider 11 gives 1.
    /// </summary>
    private readonly List<int> sensitivityValues = new List<int>() { 1, 2, 4, 8, 16, 32, 64, 80, 90, 100, 110 };

    public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
    {
      base.MouseButtonDown(tileItem, mouseArgs);
      Mouse.OverrideCursor = _cursor;
    }

    public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
    {
      this.Cancel();
      base.MouseButtonUp(tileItem, mouseArgs);
      Mouse.OverrideCursor = null;
    }

    public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
    {
      base.MouseTrack(tileItem, mouseArgs);
      if (_sameTileControl && this.IsValidTool)
      {
        Point pt = mouseArgs.GetPosition(tileItem);
        double dirX = pt.X - _startPoint.X, dirY = pt.Y - _startPoint.Y;
        double dir = 0;
        // console workstation speed of change of frames
        int sensitivityValue = this.sensitivityValues[this.sensitivityValues.Count - Math.Max(1, AppManager.Instance.ToolbarViewModel.StackSliderValue)];
        if (Math.Abs(dirY) > sensitivityValue || Math.Abs(dirX) > sensitivityValue)
        {
          if (Math.Abs(dirY) > Math.Abs(dirX))
          {
            dir = dirY;
          }
          else
          {
            dir = dirX;
          }
          // Resetting the start point means one mouse event gives at most one step: a 300-unit
          // jump with a threshold of 110 still scrolls by only 1.
          _startPoint.X = pt.X;
          _startPoint.Y = pt.Y;
          // When there is no tile item, a null control is passed.
          AppManager.Instance.Scroll(_tileItem?.TileControl, dir > 0 ? 1 : -1);
        }
      }
    }
  }

}
