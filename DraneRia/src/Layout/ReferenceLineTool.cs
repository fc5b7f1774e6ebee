/*
 * Draws reference lines showing where a base DICOM image's plane crosses the images shown in other
 * tile controls. ShowRefLines visits every control in every workspace. It clears the base tile's
 * own control and any control without a series, and sends the rest to CheckControl. CheckControl
 * removes old RefLineGraphTool entries and adds a new line for each image that shares the frame of
 * reference and study and is not nearly parallel to the base image. Turning the tool off clears
 * the lines everywhere, and each toggle saves the state under "RefLines".
 */
using System;
using System.Numerics;
using System.Windows;
using DraneRia.Images;

namespace DraneRia.Layout
{
    public class ReferenceLineTool : ToggleTool
    {
        /// <summary>
        /// Removes every reference line from the control's tiles and redraws only the tiles that
        /// lost one.
        /// </summary>
        void ClearControl(TileControl control)
        {
            bool redraw;
            foreach (var item in control.Items)
            {
                if (item.GraphTools != null)
                {
                    redraw = item.GraphTools.RemoveAll(t => (t is RefLineGraphTool)) > 0;
                    if (redraw)
                    {
                        item.Draw(TileHostLayer.ImageGraph);
                    }
                }
            }
        }

        void CheckControl(TileControl control, ViewerDicomSource mainImg)
        {
            // Without a frame of reference, nothing in this control is compared, and lines already
            // drawn here stay.
            if (string.IsNullOrEmpty(mainImg.Info.FrameOfReferenceUid))
            {
                return;
            }
            // Computed lazily, at most once per control, and only when some tile needs a line.
            Vector3[] syncData = null;
            foreach (var item in control.Items)
            {
                if (item.Image != null && item.Image.ImageSource is ViewerDicomSource)
                {
                    var dataItem = item.Image.ImageSource as ViewerDicomSource;
                    // Old lines are removed from every DICOM tile, so a tile that no longer
                    // qualifies loses its line.
                    var redraw = item.GraphTools != null && item.GraphTools.RemoveAll(t => (t is RefLineGraphTool)) > 0;
                    if (mainImg.Info.FrameOfReferenceUid == dataItem.Info.FrameOfReferenceUid && mainImg.Info.StudyInstanceUid == dataItem.Info.StudyInstanceUid)
                    {
                        var angle = Vector3.Dot(mainImg.Dicom3DInfo.NrmIOP, dataItem.Dicom3DInfo.NrmIOP);
                        // The dot product is clamped to [-1, 1] so rounding cannot make Acos
                        // return NaN; the result is in radians.
                        angle = Math.Abs((float)Math.Acos(angle < -1 ? -1 : angle > 1 ? 1 : angle));
                        // Skips planes within 0.175 radians (about 10 degrees) of parallel or
                        // antiparallel, where the intersection line is unstable.
                        if (Math.Abs(angle) > 0.175 && Math.Abs(angle - Math.PI) > 0.175)
                        {
                            if (syncData == null)
                            {
                                syncData = mainImg.Dicom3DInfo.GetSyncData(mainImg.Width, mainImg.Height);
                                if (syncData == null)
                                {
                                    return;
                                }
                            }
                            // Gives the two end points of the intersection in this image, or null
                            // when there is none.
                            var points = dataItem.Dicom3DInfo.GetLine(syncData, dataItem.Width, dataItem.Height);
                            if (points != null)
                            {
                                item.AddGraph(new RefLineGraphTool(dataItem, points[0], points[1]), false);
                                redraw = true;
                            }
                        }
                    }
                    if (redraw)
                    {
                        item.Draw(TileHostLayer.ImageGraph);
                    }
                }
            }
        }

        void ShowRefLines(TileItem baseTile)
        {
            if (baseTile != null && baseTile.Image != null && baseTile.Image.ImageSource is ViewerDicomSource)
            {
                foreach (var workspace in AppManager.Instance.Workspaces)
                {
                    foreach (var control in workspace.TileScreen.Items)
                    {
                        if (control.Series != null && control != baseTile.TileControl)
                        {
                            CheckControl(control, baseTile.Image.ImageSource as ViewerDicomSource);
                        }
                        else
                        {
                            ClearControl(control);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called when the base tile changes; it does nothing while the tool is off.
        /// </summary>
        public void Check(TileItem baseTile)
        {
            if (IsChecked)
            {
                ShowRefLines(baseTile);
            }
        }

        public override ShortCutOperation Operation => ShortCutOperation.ReferenceLines;

        protected override void CheckedChanged()
        {
            WorkareaConfigManager.SaveBoolParam("RefLines", IsChecked);
            if (IsChecked)
            {
                // Prefers BaseTileItem and falls back to the selected item.
                ShowRefLines(BaseTileItem ?? AppManager.Instance.SelectedItem);
            }
            else
            {
                foreach (var workspace in AppManager.Instance.Workspaces)
                {
                    foreach (var control in workspace.TileScreen.Items)
                    {
                        ClearControl(control);
                    }
                }
            }
        }
    }
}
