/*
 * Base for the Doppler measurement tools. It loads the Doppler cursor, looks up the Doppler region
 * of the current image that holds a point given in original image coordinates, and warns the user
 * when there is none. On activation it switches annotation display on if measurements are shown as
 * annotations.
 */
using System;
using System.Windows;
using System.Windows.Input;


using DraneRia.Forms;
using DraneRia.Images;

namespace DraneRia.Layout
{
    public class BaseDopplerTool : InputTool
    {
        protected readonly Cursor _cursor;

        public BaseDopplerTool()
        {
            _cursor = new Cursor(Application.GetResourceStream(new Uri("Themes/cr_doppler.cur", UriKind.Relative)).Stream);
        }

        /// <summary>
        /// Returns null silently when no tile or image is set. The warning dialog appears only when
        /// the region lookup itself finds nothing.
        /// </summary>
        protected DicomRegion CheckDopplerRegion(Point originalPoint)
        {
            if (_tileItem == null || _tileItem.Image == null)
                return null;
            DicomRegion region = (_tileItem.Image.ImageSource as ViewerDicomSource).GetDopplerRegion((int)originalPoint.X, (int)originalPoint.Y);
            if (region == null)
                MessageDialogs.Show((Application.Current as App).ActiveWindow, "Measurement is not available in this zone.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return region;
        }

        public override bool Activate()
        {
            if (GraphTool.MeasurementAsAnnotation)
            {
                AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked = true;
            }
            return true;
        }
    }
}
