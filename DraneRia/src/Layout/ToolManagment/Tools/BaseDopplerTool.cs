/*
 * Base class for the Doppler measurement tools. It finds the spectral Doppler region of the active
 * image that contains a point. It also sets the cursors and makes sure annotations can be seen
 * when the tool is activated.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DraneRia.Forms;
using DraneRia.Images;

namespace DraneRia.Layout.ToolManagment.Tools
{
    public class BaseDopplerTool: InputTool
    {
        /// <summary>
        /// Returns null with no dialog when the inherited _tileItem has no image. The point is in
        /// original-image coordinates.
        /// </summary>
        protected DicomRegion GetDopplerRegion(Point originalPoint)
        {
            if (_tileItem == null || _tileItem.Image == null)
            {
                return null;
            }
            ViewerDicomSource image = _tileItem.Image.ImageSource as ViewerDicomSource;
            DicomRegion region = null;
            if (image != null && image.RegionList != null)
            {
                // The cast truncates each coordinate, so (12.9, 40.2) becomes (12, 40) before the
                // hit test.
                System.Drawing.Point point = new System.Drawing.Point((int)originalPoint.X, (int)originalPoint.Y);
                // Takes the first region in list order whose rectangle holds the point and whose
                // type is CW or PW spectral Doppler. Other region types never match.
                region = image.RegionList.FirstOrDefault(t => t.Rect.Contains(point) && (t.DataType == RegionDataType.CWSpectralDoppler || t.DataType == RegionDataType.PWSpectralDoppler));
            }
            if (region == null)
            {
                // The warning is shown when the source is not a ViewerDicomSource, has no region
                // list, or has no matching region.
                MessageDialogs.Show((App.Current as App).ActiveWindow, "Measurement is not available in this zone.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return region;
        }

        public BaseDopplerTool() : base()
        {
            // The default cursor is also used while the button is held down.
            DefCursor = new Cursor(Application.GetResourceStream(new Uri("Themes/cr_doppler.cur", UriKind.Relative)).Stream);
            DownCursor = DefCursor;
        }

        public override bool Activate()
        {
            // Activate always succeeds. It only turns annotations on when measurements are stored
            // as annotations.
            if (GraphTool.MeasurementAsAnnotation)
            {
                AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked = true;
            }
            return true;
        }
    }
}
