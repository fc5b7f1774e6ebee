/*
 * Steps through the frames of a multi-frame image in a tile while the mouse is dragged, one frame
 * for each movement past a distance threshold. If the tile was playing, pressing the button pauses
 * playback and releasing it restarts it. A stack cursor is shown between press and release.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace DraneRia.Layout
{
  public class StackFramesTool : InputTool
  {
    private readonly Cursor _cursor;
    public StackFramesTool()
    {
      var info = Application.GetResourceStream(new Uri("Themes/cr_stack.cur", UriKind.Relative));
      this._cursor = new Cursor(info.Stream);
      ContinuePlaying = true;
    }

    /// <summary>
    /// Movement thresholds, read from the end by the toolbar stack slider: slider 1 picks 110,
    /// slider 11 picks 1, and values below 1 act as 1. The index is in range only for slider values
    /// up to 11.
    /// </summary>
    private readonly List<int> sensitivityValues = new List<int>() { 1, 2, 4, 8, 16, 32, 64, 80, 90, 100, 110 };

    bool _isPlayingMode = false;

    public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
    {
      base.MouseButtonDown(tileItem, mouseArgs);
      Mouse.OverrideCursor = _cursor;

      // The playing state is recorded so that MouseButtonUp restarts playback only if it was
      // running before the drag.
      _isPlayingMode = _tileItem.IsPlaying;
      if(_isPlayingMode)
      {
        _tileItem.StopPlay(true);
      }
      
    }

    public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
    {
      this.Cancel();
      base.MouseButtonUp(tileItem, mouseArgs);
      Mouse.OverrideCursor = null;

      if(_isPlayingMode)
      {
        _tileItem.StartPlay();
      }

    }

    public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
    {
      base.MouseTrack(tileItem, mouseArgs);
      if(_sameTileControl && this.IsValidTool)
      {
        // A single-frame image has nothing to step through.
        if(_tileItem.Image.FrameCount < 2)
          return;

        Point pt = mouseArgs.GetPosition(tileItem);
        double dirX = pt.X - _startPoint.X, dirY = pt.Y - _startPoint.Y;
        double dir = 0;
        // console workstation speed of change of frames
        int sensitivityValue = this.sensitivityValues[this.sensitivityValues.Count - Math.Max(1, AppManager.Instance.ToolbarViewModel.StackSliderValue)];
        if(Math.Abs(dirY) > sensitivityValue || Math.Abs(dirX) > sensitivityValue)
        {
          if(Math.Abs(dirY) > Math.Abs(dirX))
          {
            dir = dirY;
          }
          else
          {
            dir = dirX;
          }
          // Resetting the start point after each step means the next frame needs another full
          // threshold of movement. The axis that moved more decides the direction: right or down
          // advances, left or up goes back, and the index is kept from going below zero.
          _startPoint.X = pt.X;
          _startPoint.Y = pt.Y;
          int frameindex = _tileItem.FrameIndex;
          if(dir > 0)
            frameindex++;
          else
            frameindex--;
          if(frameindex < 0)
            frameindex = 0;
          if(frameindex > _tileItem.FrameCount)
            frameindex = _tileItem.FrameCount;
          _tileItem.FrameIndex = frameindex;
          _tileItem.UpdateProgressText();
        }
      }
    }
  }

}
