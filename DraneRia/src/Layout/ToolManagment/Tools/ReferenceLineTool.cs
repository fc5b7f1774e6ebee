/*
 * Draws reference lines. When the toggle is on, it takes a base tile's DICOM image and looks at
 * every other tile control that holds a series. On each image there that shares the base image's
 * frame of reference and study, it marks the line where the base image's plane crosses it. Old
 * reference-line graphics are removed before new ones are added, and each changed tile redraws its
 * ImageGraph layer; turning the toggle off strips them everywhere.
 */
using System.Windows;
using DraneRia.Forms;
using DraneRia.Images;
using DraneRia.Layout.Controls;
using DraneRia.Layout.Elements;

namespace DraneRia.Layout.ToolManagment.Tools {
    public class ReferenceLineTool : ToggleTool {

        /// <summary>
        /// Removes every RefLineGraphTool from each tile and redraws only the tiles that actually
        /// lost one.
        /// </summary>
        private void ClearControl(TileControl control) {
            foreach (TileItem tileItem in control.Items) {
                if ((tileItem.GraphTools != null) && (tileItem.GraphTools.RemoveAll(t => t is RefLineGraphTool) > 0)) {
                    tileItem.Draw(TileHostLayer.ImageGraph);
                }
            }
        }

        private void CheckControl(TileControl control, ViewerDicomSource mainImg) {
            // Without a frame of reference the planes cannot be related, so the tiles are left
            // untouched.
            if (string.IsNullOrEmpty(mainImg.Info.FrameOfReferenceUid)) return;

            // The base image's sync data is computed lazily, at most once per control, and shared
            // by all its tiles.
            System.Numerics.Vector3[] syncData = null;

            foreach (TileItem tileItem in control.Items) {
                if ((tileItem.Image != null) && (tileItem.Image.ImageSource is ViewerDicomSource)) {
                    // Stale lines are always removed first; this flag remembers that a redraw is
                    // owed even if no new line is added.
                    bool draw = (tileItem.GraphTools != null) && (tileItem.GraphTools.RemoveAll(t => t is RefLineGraphTool) > 0);

                    ViewerDicomSource img = tileItem.Image.ImageSource as ViewerDicomSource;
                    if ((mainImg.Info.FrameOfReferenceUid == img.Info.FrameOfReferenceUid) && (mainImg.Info.StudyInstanceUid == img.Info.StudyInstanceUid)) {
                        float dot = System.Numerics.Vector3.Dot(mainImg.Dicom3DInfo.NrmIOP, img.Dicom3DInfo.NrmIOP);
                        // Clamping keeps Acos inside its domain against rounding; the result is
                        // the angle between the plane normals, 0 to pi radians.
                        dot = (float)System.Math.Abs(System.Math.Acos(dot < -1 ? -1 : dot > 1 ? 1 : dot));

                        // Skips near-parallel planes (within 0.175 rad, about 10 degrees, of 0 or
                        // pi), which have no usable intersection; perpendicular normals give dot
                        // 0, angle about 1.571, and pass.
                        if ((System.Math.Abs(dot) > 0.175) && (System.Math.Abs(dot - System.Math.PI) > 0.175)) {
                            if (syncData == null) {
                                syncData = mainImg.Dicom3DInfo.GetSyncData(mainImg.Width, mainImg.Height);
                                // A null result stops work on this control's remaining tiles.
                                if (syncData == null) return;
                            }

                            // A non-null result holds the two end points used below, in this
                            // image's pixel space.
                            Point[] line = img.Dicom3DInfo.GetLine(syncData, img.Width, img.Height);

                            if (line != null) {
                                tileItem.AddGraph(new RefLineGraphTool(img, line[0], line[1]), false);
                                draw = true;
                            }
                        }
                    }

                    if (draw) {
                        tileItem.Draw(TileHostLayer.ImageGraph);
                    }
                }
            }
        }

        private void ShowRefLines(TileItem baseTile) {
            if ((baseTile.Image != null) && (baseTile.Image.ImageSource is ViewerDicomSource)) {
                foreach (WorkareaWindow window in AppManager.Instance.Workspaces) {
                    foreach (TileControl control in window.TileScreen.Items) {
                        // The base tile's own control and controls without a series fall to the
                        // else branch and are cleared.
                        if ((control.Series != null) && (control != baseTile.TileControl)) {
                            CheckControl(control, baseTile.Image.ImageSource as ViewerDicomSource);
                        }
                        else {
                            ClearControl(control);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes lines for a new base tile, but only while the toggle is on.
        /// </summary>
        public void Check(TileItem baseTile) {
            if (IsChecked) {
                ShowRefLines(baseTile);
            }
        }

        public override string Name => "Reference Lines";
        public override ShortCutOperation Operation => ShortCutOperation.ReferenceLines;

        protected override void CheckedChanged() {
            // Persists the toggle state under the "RefLines" key before acting on it.
            WorkareaConfigManager.SaveBoolParam("RefLines", IsChecked);

            if (IsChecked) {
                // Falls back to the application's selected tile when no base tile is set.
                ShowRefLines(BaseTileItem ?? AppManager.Instance.SelectedItem);
            }
            else {
                foreach (WorkareaWindow window in AppManager.Instance.Workspaces) {
                    foreach (TileControl control in window.TileScreen.Items) {
                        ClearControl(control);
                    }
                }
            }
        }
    }
}
