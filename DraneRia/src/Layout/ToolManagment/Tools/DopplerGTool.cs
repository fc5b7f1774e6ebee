/*
 * Runs a press-drag-release Doppler measurement on a tile. On press, the mouse point is mapped to
 * image coordinates, and if it lies inside a spectral Doppler region a DopplerGGraphTool is
 * created there and added to the image source's graph tools. Moves over the same tile set its end
 * point and redraw the tools layer. On release the graph tool is finished and stays in the list,
 * or, if it reports itself invalid, Cancel removes it. A non-null _ruler marks a measurement in
 * progress.
 */
using System.Windows;
using DraneRia.ImageSource;
using DraneRia.ImageSource.Dicom;
using DraneRia.ImageSource.Graph;
using DraneRia.Layout.Controls;

namespace DraneRia.Layout.ToolManagment.Tools
{
    public class DopplerGTool : BaseDopplerTool
    {
        DopplerGGraphTool _ruler;

        public override void MouseButtonDown(IInputInformation inputInformation)
        {
            base.MouseButtonDown(inputInformation);
            if (!IsValidDraw)
                return;

            // Only one measurement at a time; a press while _ruler is set creates nothing new.
            if (_ruler == null)
            {

                Point point = _tileItem.Image.Transformation.OriginalPoint(inputInformation.MouseLocation);
                var region = GetDopplerRegion(point, RegionDataType.SpectralCoords);
                // A press outside any spectral region starts nothing and leaves Handled unchanged.
                if (region == null)
                    return;

                _ruler = new DopplerGGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, region, point);
                (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_ruler);
                // Handled being true is what later lets Cancel remove the graph tool and reset the
                // cursor.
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
                _ruler.SetEnd(_tileItem.Image.Transformation.OriginalPoint(inputInformation.MouseLocation));
                _tileItem.Draw(TileHostLayer.Tools);
            }
        }

        public override void MouseButtonUp(IInputInformation inputInformation)
        {
            // A release with no active measurement returns without calling the base handler.
            if (_tileItem == null || _tileItem.Image == null || _ruler == null)
                return;

            if (!_ruler.IsValid)
            {
                Cancel();
                return;
            }

            // Dropping only the reference keeps the finished graph tool in GraphTools, and the
            // next press starts a new one.
            _ruler.Finish();
            _ruler = null;
            AppManager.Instance.AnnotationsVisibleUpdate(false);
            _tileItem.Cursor = null;
            Handled = false;
            base.MouseButtonUp(inputInformation);

        }

        public override void Cancel()
        {
            // Acts only when Handled is set, which MouseButtonDown does when it creates a graph
            // tool.
            if (Handled)
            {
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
