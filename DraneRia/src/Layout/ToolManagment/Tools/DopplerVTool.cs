/*
 * Runs a press-drag-release Doppler measurement that places a single point. A press inside a
 * spectral Doppler region creates a DopplerVGraphTool at the mapped image point and adds it to the
 * image source's graph tools. Each move over the same tile calls SetPoint with the new location
 * and redraws. Release finishes the graph tool, or cancels and removes it if it reports itself
 * invalid. A non-null _ruler marks the measurement in progress.
 */
using System.Windows;
using DraneRia.ImageSource;
using DraneRia.ImageSource.Dicom;
using DraneRia.ImageSource.Graph;
using DraneRia.Layout.Controls;

namespace DraneRia.Layout.ToolManagment.Tools
{
    public class DopplerVTool : BaseDopplerTool
    {
        DopplerVGraphTool _ruler;

        public override void MouseButtonDown(IInputInformation inputInformation)
        {
            base.MouseButtonDown(inputInformation);
            if (!IsValidDraw)
                return;

            // A press while a measurement is active creates nothing new.
            if (_ruler == null)
            {
                Point point = _tileItem.Image.Transformation.OriginalPoint(inputInformation.MouseLocation);
                var region = GetDopplerRegion(point, RegionDataType.SpectralCoords);
                // Presses outside any spectral region start nothing.
                if (region == null)
                    return;

                _ruler = new DopplerVGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, region, point);
                (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_ruler);
                Handled = true;
                _tileItem.Cursor = DefCursor;
                _tileItem.Draw(TileHostLayer.Tools);
            }
        }

        public override void MouseTrack(IInputInformation inputInformation)
        {
            base.MouseTrack(inputInformation);

            if (!_sameTileControl || !IsValidDraw)
                return;


            if (_ruler != null)
            {
                // SetPoint is given each new mouse position in image coordinates, so the graph
                // tool follows the pointer until release.
                _ruler.SetPoint(_tileItem.Image.Transformation.OriginalPoint(inputInformation.MouseLocation));
                _tileItem.Draw(TileHostLayer.Tools);
            }
        }

        public override void MouseButtonUp(IInputInformation inputInformation)
        {
            // Without an active graph tool, release returns before the base handler.
            if (_tileItem == null || _tileItem.Image == null || _ruler == null)
                return;

            if (!_ruler.IsValid)
            {
                Cancel();
                return;
            }

            // Finish leaves the graph tool in GraphTools; clearing _ruler lets the next press
            // start a new one.
            _ruler.Finish();
            _ruler = null;
            AppManager.Instance.AnnotationsVisibleUpdate(false);
            _tileItem.Cursor = null;
            Handled = false;
            base.MouseButtonUp(inputInformation);

        }

        public override void Cancel()
        {
            if (Handled)
            {
                // Only an unfinished graph tool is removed; by this point finished ones are no
                // longer referenced.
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
