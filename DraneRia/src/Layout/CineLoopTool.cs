/*
 * Plays the images of tile controls as a loop. Apply toggles playing for the clicked tile's
 * control. One background thread serves every playing control in _list. About every 100 ms it runs
 * on the UI dispatcher and shifts each control's start index by one, then refreshes sync and
 * tile-graph state for the control's selected item. Removing the last control, or calling StopAll,
 * signals the event and ends the thread.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

namespace DraneRia.Layout
{
   public class CineLoopTool : ClickTool
   {
      #region thread

      private void ThreadProc()
      {
         // WaitOne returns false on each 100 ms timeout, so the loop ticks until the event is set.
         while (!_threadEvent.WaitOne(100))
         {
            // Invoke runs the tick on the UI thread and waits for it before the next wait.
            Application.Current.Dispatcher.Invoke(() =>
            {
               foreach (var control in _list)
               {
                  // Chaining is switched off on every tick, not only when playback starts.
                  control.IsChained = false;
                  control.ShiftStartIndex(1, true);
                  TileItem item = control.Items.FirstOrDefault(t => t.Selected);
                  if (item != null)
                  {
                     AppManager.Instance.ToolbarViewModel.CheckSync(item);
                     AppManager.Instance.ToolbarViewModel.CheckTileGraph(item, true);
                  }
               }
            });
         }
      }

      #endregion


      #region public

      public override void Apply(TileItem tileItem)
      {
         // Play returns false when the control is already playing, so a second Apply stops it.
         if (!Play(tileItem.TileControl))
         {
            Stop(tileItem.TileControl);
         }
      }


      public override ShortCutOperation Operation
      {
         get
         {
            return ShortCutOperation.Cine;
         }
      }

      public bool Play(TileControl control)
      {
         // The result is true whenever the control is not yet playing, even if it has only one
         // image. Such a control is not added and no thread starts, but Apply still does not call
         // Stop for it.
         bool result = !_list.Any(t => t == control);
         if (result && control.Images.Count > 1)
         {
            _list.Add(control);
            control.IsChained = false;

            // Only one thread runs. The event is created once and reset on later starts, so a
            // signal from an earlier StopAll does not end the new thread at once.
            if (_thread == null)
            {
               if (_threadEvent == null)
               {
                  _threadEvent = new ManualResetEvent(false);
               }

               else
               {
                  _threadEvent.Reset();
               }

               _thread = new Thread(ThreadProc)
                         {
                            IsBackground = true
                         };
               _thread.Start();
            }
         }

         return result;
      }


      public bool Stop(TileControl control)
      {
         bool result = _list.RemoveAll(t => t == control) > 0;

         // Removing the last playing control stops the thread.
         if (result && !_list.Any())
         {
            StopAll();
         }

         return result;
      }


      public void StopAll()
      {
         _list.Clear();

         if (_thread != null)
         {
            _threadEvent.Set();
            // Waits up to 100 ms for the thread to leave its loop, then aborts it.
            if (!_thread.Join(100))
            {
               _thread.Abort();
            }
         }

         _thread = null;
      }

      #endregion


      #region members

      private Thread               _thread;
      private ManualResetEvent     _threadEvent;
      private List<TileControl>    _list = new List<TileControl>();

      #endregion
   }
}
