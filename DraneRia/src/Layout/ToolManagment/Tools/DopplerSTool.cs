/*
 * Runs a traced Doppler measurement on a tile. On press inside a spectral Doppler region, a
 * DopplerSGraphTool is created at the mapped image point and added to the image source's graph
 * tools. Each tracked move adds a point, and the graph tool can report itself complete during the
 * drag, which finishes the measurement at once. Otherwise release finishes it when valid, or
 * cancels and removes it when not. Stop is the shared finishing step for both paths.
 */
using System.Windows;
using System.Windows.Input;
using DraneRia.ImageSource;
using DraneRia.ImageSource.Dicom;
using DraneRia.ImageSource.Graph;
using DraneRia.Layout.Controls;

namespace DraneRia.Layout.ToolManagment.Tools
{
    public class DopplerSTool : BaseDopplerTool
    {
        DopplerSGraphTool _ruler;

        public override void MouseButtonDown(IInputInformation inputInformation)
        {
            base.MouseButtonDown(inputInformation);
            if (!IsValidDraw)
                return;

            // Checked before the Transformation call, since the mapping needs a tile with an
            // image.
            if (_tileItem == null || _tileItem.Image == null)
                return;
                
            if (_ruler == null)
            {
                Point point = _tileItem.Image.Transformation.OriginalPoint(inputInformation.MouseLocation);
                var region = GetDopplerRegion(point, RegionDataType.SpectralCoords);
                if (region == null)
                    return;

                _ruler = new DopplerSGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, region, point);
                (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_ruler);
                Handled = true;
                _tileItem.Cursor = DefCursor;
                _tileItem.Draw(TileHostLayer.Tools);
            }
        }

        /// <summary>
        /// Requires _ruler to be non-null. It finishes the graph tool but leaves it in GraphTools,
        /// clears the reference and resets the cursor and Handled, so the next press starts a new
        /// trace.
        /// </summary>
        private void Stop()
        {
            _ruler.Finish();
            _ruler = null;
            AppManager.Instance.AnnotationsVisibleUpdate(false);
            _tileItem.Cursor = null;
            Handled = false;
        }

        public override void MouseTrack(IInputInformation inputInformation)
        {
            base.MouseTrack(inputInformation);

            if (!_sameTileControl || !IsValidDraw)
                return;


            if (_ruler != null)
            {
                bool completed;
                // The graph tool decides when the trace is done; on completed the measurement ends
                // right here, without the redraw and without waiting for release.
                _ruler.AddPoint(_tileItem.Image.Transformation.OriginalPoint(inputInformation.MouseLocation), out completed);
                if (completed)
                {
                    Stop();
                    return;
                }
                _tileItem.Draw(TileHostLayer.Tools);
            }
        }

        public override void MouseButtonUp(IInputInformation inputInformation)
        {
            // After a completion during the drag, _ruler is already null, so the later release
            // returns here and the base handler is not called.
            if (_tileItem == null || _tileItem.Image == null || _ruler == null)
                return;

            if (!_ruler.IsValid)
            {
                Cancel();
                return;
            }
            Stop();
            base.MouseButtonUp(inputInformation);
        }

        public override void Cancel()
        {
            if (Handled)
            {
                // Removing the graph tool undoes the whole unfinished trace; a finished one is no
                // longer referenced and stays.
                if (_ruler != null)
                {
                    (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Remove(_ruler);
                    _ruler = null;
                    _tileItem.Draw(TileHostLayer.Tools);
                }
                Handled = false;
                _tileItem.Cursor = null;
            }
            base.Cancel();
        }
    }
}
