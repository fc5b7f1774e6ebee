/*
 * Drives cine playback from one background thread. The constructor starts a high-priority loop
 * that runs until the close event is set. On each pass it walks every tile item of every workspace
 * under that screen's read lock and collects the items that are playing and have a next frame.
 * Outside the lock, it then sends a progress-text refresh for those items to that workspace's
 * dispatcher. Stop halts play on all tiles unless the app is shutting down. Dispose calls Stop,
 * sets the close event and waits up to 100 ms for the thread to end.
 */
using System;
using System.Linq;
using System.Security.Policy;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using DraneRia.Layout.Controls;



namespace DraneRia.Layout.ToolManagment.Tools
{
    public class CinePlayer : IDisposable
    {
        private Thread _frameThread;
        /// <summary>
        /// Starts unset and is set only by Dispose; the frame loop uses it both as its pacing wait
        /// and as its exit signal.
        /// </summary>
        private readonly ManualResetEvent closeEvent = new ManualResetEvent(false);

        public CinePlayer()
        {
            closeEvent.Reset();
            _frameThread = new Thread(FrameProc)
            {
                Name = "Frame Thread",
                Priority = ThreadPriority.Highest,
                IsBackground = true
            };
            _frameThread.Start();
        }


        private void FrameProc()
        {
            var updateList = new System.Collections.Generic.List<TileItem>();
            // WaitOne(1) doubles as a pause of about 1 ms between passes, and returns true once
            // closeEvent is set, which ends the loop.
            while (!closeEvent.WaitOne(1))
            {
                // Until AppManager exists and reports itself initialized, a pass does nothing;
                // ToArray gives the loop its own array of workspaces for this pass.
                var workspaces = (AppManager.Instance != null && AppManager.Instance.IsInitialized)
                    ? AppManager.Instance.Workspaces.ToArray()
                    : null;
                if (workspaces != null)
                {
                    foreach (var workspace in workspaces)
                    {
                        // The list is reused for every workspace, so clearing it keeps one
                        // workspace's items out of another's refresh.
                        updateList.Clear();
                        workspace.TileScreen.TileLocker.EnterReadLock();
                        foreach (var tileControl in workspace.TileScreen.Items)
                            foreach (var tileItem in tileControl.Items)
                                if (tileItem.IsPlaying && tileItem.CheckNextFrame())
                                    updateList.Add(tileItem);
                        workspace.TileScreen.TileLocker.ExitReadLock();

                        // The zero-timeout check skips the UI call once disposal has begun. Invoke
                        // blocks until the UI thread has run the refresh, so the list is not
                        // cleared while still in use.
                        if (updateList.Any() && (!closeEvent.WaitOne(0)))
                            workspace.Dispatcher.Invoke(DispatcherPriority.DataBind, new Action(() => updateList.ForEach(t => t.UpdateProgressText())));
                    }              
                }                
            }
        }



        public void Stop()
        {
            if (AppManager.Instance.IsShutdowning)
                return;

            foreach (var workspace in AppManager.Instance.Workspaces)
            {
                workspace.TileScreen.TileLocker.EnterReadLock();
                foreach (var tileControl in workspace.TileScreen.Items)
                    foreach (var tileItem in tileControl.Items)
                        tileItem.StopPlay(false);
                workspace.TileScreen.TileLocker.ExitReadLock();
            }
        }

        public void Dispose()
        {
            Stop();

            closeEvent.Set();

            if (_frameThread != null && _frameThread.IsAlive)
                _frameThread.Join(100);
        }
    }




}
