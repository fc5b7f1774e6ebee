/*
 * Toggles cine playback per tile control. Playing controls are kept in _list, and one background
 * thread serves all of them. Every 100 ms the thread moves each listed control forward one image
 * on the UI dispatcher, then refreshes toolbar sync and graph state for that control's selected
 * tile. Removing the last control stops the thread.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using DraneRia.Layout.Controls;

namespace DraneRia.Layout.ToolManagment.Tools
{
  public class CineLoopTool : ClickTool
  {
    private List<TileControl> _list = new List<TileControl>();
    private Thread? _thread = null;
    private ManualResetEvent? _threadEvent = null;

    private void ThreadProc()
    {
      // WaitOne acts as both the 100 ms timer and the stop signal. It returns true only once
      // StopAll sets the event.
      while (!_threadEvent!.WaitOne(100))
      {
        Application.Current.Dispatcher.Invoke(() =>
        {
          foreach (var control in _list)
          {
            // Chaining is switched off on every tick, not just when playback starts.
            control.IsChained = false;
            control.ShiftStartIndex(1, true);
            var ti = control.Items.FirstOrDefault(t => t.Selected);
            if (ti != null)
            {
              AppManager.Instance.ToolbarViewModel.CheckSync(ti);
              AppManager.Instance.ToolbarViewModel.CheckTileGraph(ti, true);

            }
          }
        });
      }
    }

    /// <summary>
    /// Play returns false when the control is already playing, so applying the tool a second time
    /// stops that control.
    /// </summary>
    public override void Apply(TileItem tileItem)
    {
      if (!Play(tileItem.TileControl!))
        Stop(tileItem.TileControl!);
    }

    public override string Name => "Cine";

    public override ShortCutOperation Operation => ShortCutOperation.Cine;

    public bool Play(TileControl control)
    {
      bool now = !_list.Any(t => t == control);
      // A control with fewer than two images is not added, but Play still returns true, so Apply
      // does not call Stop for it.
      if (now && control.Images.Count > 1)
      {
        _list.Add(control);
        control.IsChained = false;
        if (_thread == null)
        {
          // The event is reused between runs. Resetting it stops a new thread from exiting on its
          // first wait.
          if (_threadEvent == null)
            _threadEvent = new ManualResetEvent(false);
          else
            _threadEvent.Reset();
          _thread = new Thread(ThreadProc) { IsBackground = true };
          _thread.Start();
        }
      }
      return now;
    }

    public bool Stop(TileControl control)
    {
      // Stopping the last playing control shuts down the shared thread.
      var now = _list.RemoveAll(t => t == control) > 0;
      if (now && !_list.Any())
        StopAll();
      return now;
    }

    public void StopAll()
    {
      _list.Clear();
      if (_thread != null)
      {
        _threadEvent!.Set();
        // Waits up to 100 ms for the thread to leave its loop, and aborts it otherwise.
        if (!_thread.Join(100))
          _thread.Abort();
      }
      _thread = null;
    }
  }

}
