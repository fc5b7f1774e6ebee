using System;
using System.Collections.Generic;
using System.Threading;
using DraneRia.Images;
using DraneRia.ViewModels;
using NLog;

namespace DraneRia.Layout
{
    /// <summary>
    /// Preloads the images of the series shown in tiles on a background thread: the shown images
    /// first, then the following ones, then the ones before. The images are frozen once created,
    /// so the tiles can draw them from the UI thread.
    /// </summary>
    public class BackgroundProcessor
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly object _lock = new object();
        private readonly LinkedList<ViewerImageSource> _queue = new LinkedList<ViewerImageSource>();
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);
        private Thread _thread;
        private bool _stopped;

        /// <summary>
        /// Queues the images of the series, the shown ones (start, count) at the front.
        /// </summary>
        public void AddSeries(ImageSeriesModel series, int startIndex, int count)
        {
            if (series == null || series.Images == null)
            {
                return;
            }
            var order = new List<ViewerImageSource>();
            var images = series.Images;
            for (var i = Math.Max(0, startIndex); i < images.Count; i++)
            {
                order.Add(images[i].ImageSource);
            }
            for (var i = Math.Min(startIndex, images.Count) - 1; i >= 0; i--)
            {
                order.Add(images[i].ImageSource);
            }
            lock (_lock)
            {
                if (_stopped)
                {
                    return;
                }
                // Added in reverse at the front, so the shown images are taken first.
                for (var i = order.Count - 1; i >= 0; i--)
                {
                    if (order[i] != null && !order[i].IsImageCreated)
                    {
                        _queue.Remove(order[i]);
                        _queue.AddFirst(order[i]);
                    }
                }
                if (_thread == null)
                {
                    _thread = new Thread(Run) { IsBackground = true, Name = "BackgroundProcessor", Priority = ThreadPriority.BelowNormal };
                    _thread.Start();
                }
            }
            _signal.Set();
        }

        public void Clear()
        {
            lock (_lock)
            {
                _queue.Clear();
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _stopped = true;
                _queue.Clear();
            }
            _signal.Set();
        }

        private void Run()
        {
            while (true)
            {
                ViewerImageSource source = null;
                lock (_lock)
                {
                    if (_stopped)
                    {
                        return;
                    }
                    if (_queue.Count > 0)
                    {
                        source = _queue.First.Value;
                        _queue.RemoveFirst();
                    }
                }
                if (source == null)
                {
                    _signal.WaitOne();
                    continue;
                }
                try
                {
                    source.CheckImage();
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Preloading an image failed");
                }
            }
        }
    }
}
