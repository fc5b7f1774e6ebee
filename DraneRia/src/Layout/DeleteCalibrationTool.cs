/*
 * Clears the calibration of the clicked tile's DICOM image and removes its calibration graphs,
 * refreshing annotation visibility only when a graph was removed; empty or non-DICOM tiles are
 * left untouched.
 */
using DraneRia.Images;

namespace DraneRia.Layout
{
	public class DeleteCalibrationTool : ClickTool
	{
		public override void Apply(TileItem tileItem)
		{
			if (tileItem == null || tileItem.Image == null)
			{
				return;
			}
			if (!(tileItem.Image.ImageSource is ViewerDicomSource dicom))
			{
				return;
			}
			dicom.Calibration = null;
			if (dicom.GraphTools.RemoveAll(t => t is CalibrationGraphTool) > 0)
			{
				AppManager.Instance.AnnotationsVisibleUpdate(dicom);
			}
		}
        /// <summary>
        /// Ties this tool to the DeleteCalibration shortcut.
        /// </summary>
        public override ShortCutOperation Operation
        {
            get { return ShortCutOperation.DeleteCalibration; }
        }
    }
}
