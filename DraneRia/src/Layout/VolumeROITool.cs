using System;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Input;
using DraneRia.Images;

namespace DraneRia.Layout
{
    /// <summary>
    /// Places a round ROI of a set diameter (Shift+wheel changes it) where the mouse is pressed and
    /// drags it; images of the same frame of reference whose plane cuts the ROI sphere show it too. The ROI shows the mean and maximum value under it: the fused scan's values (times
    /// its SUV factor) when the tile shows a fusion, else the image's own rescaled values.
    /// </summary>
    public class VolumeROITool : InputTool
    {
        private const float MinRadius = 0.5f;
        private float _radius = 5;

        public VolumeROITool()
        {
            ContinuePlaying = false;
        }

        private bool PlaceROI(TileItem tileItem, Point point)
        {
            if (!_sameTileControl || !IsValidDraw)
            {
                return false;
            }
            var dicom = tileItem.Image.ImageSource as ViewerDicomSource;
            var center = tileItem.Image.Transformation.OriginalPoint(point);
            var roi = new VolumeROIGraphTool(dicom, center, _radius, GetData(tileItem.Image, center));
            tileItem.AddGraph(roi, true);
            tileItem.Draw(TileHostLayer.ImageGraph);
            ShowOnOtherTiles(tileItem, dicom, roi);
            return true;
        }

        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            base.MouseButtonDown(tileItem, mouseArgs);
            IsActive = PlaceROI(_tileItem, mouseArgs.GetPosition(tileItem));
        }

        public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
        {
            base.MouseTrack(tileItem, mouseArgs);
            if (IsActive)
            {
                PlaceROI(_tileItem, mouseArgs.GetPosition(_tileItem));
            }
        }

        public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            // The ROI stays on the tile; reset removes it.
            Cancel();
            base.MouseButtonUp(tileItem, mouseArgs);
        }

        /// <summary>
        /// Grows or shrinks the diameter of the ROI on the tile by delta (in calibrated units).
        /// </summary>
        public void ChangeDiameter(TileItem tileItem, int delta)
        {
            _radius = Math.Max(MinRadius, _radius + delta / 2f);
            CheckTiles(tileItem, true);
        }

        /// <summary>
        /// Builds the ROI of the tile again at its place, with the current diameter and, when
        /// recalc is set, values read again (after a fusion change).
        /// </summary>
        public void CheckTiles(TileItem baseTile, bool recalc)
        {
            if (baseTile == null || baseTile.GraphTools == null || baseTile.Image == null || !(baseTile.Image.ImageSource is ViewerDicomSource dicom))
            {
                return;
            }
            var roi = baseTile.GraphTools.FirstOrDefault(t => t is VolumeROIGraphTool) as VolumeROIGraphTool;
            if (roi == null)
            {
                return;
            }
            var data = recalc ? GetData(baseTile.Image, roi.Center) : roi.Data;
            roi = new VolumeROIGraphTool(dicom, roi.Center, _radius, data);
            baseTile.AddGraph(roi, true);
            baseTile.Draw(TileHostLayer.ImageGraph);
            ShowOnOtherTiles(baseTile, dicom, roi);
        }

        /// <summary>
        /// As the 3D cursor: the shown images of the same frame of reference whose plane the ROI
        /// sphere cuts show it too, at the point of their plane nearest its centre.
        /// </summary>
        private void ShowOnOtherTiles(TileItem baseTile, ViewerDicomSource dicom, VolumeROIGraphTool roi)
        {
            var frameOfRef = dicom.Info.FrameOfReferenceUid;
            var hasPosition = !string.IsNullOrEmpty(frameOfRef) && dicom.Dicom3DInfo.HasPositions;
            foreach (var workspace in AppManager.Instance.Workspaces)
            {
                foreach (var control in workspace.TileScreen.Items)
                {
                    foreach (var item in control.Items.Where(t => t != baseTile))
                    {
                        var removed = item.GraphTools != null && item.GraphTools.RemoveAll(t => t is VolumeROIGraphTool) > 0;
                        var other = item.Image != null ? item.Image.ImageSource as ViewerDicomSource : null;
                        if (hasPosition && other != null && other.Info.FrameOfReferenceUid == frameOfRef && other.Dicom3DInfo.HasPositions)
                        {
                            var info = other.Dicom3DInfo;
                            if (Math.Abs(Vector3.Dot(roi.PatientPoint - info.IPP, info.NrmIOP)) <= _radius)
                            {
                                var center = info.PatientToImage(roi.PatientPoint);
                                item.AddGraph(new VolumeROIGraphTool(other, center, _radius, GetData(item.Image, center)), true);
                                removed = true;
                            }
                        }
                        if (removed)
                        {
                            item.Draw(TileHostLayer.ImageGraph);
                        }
                    }
                }
            }
        }

        private ROIData GetData(TileImage image, Point center)
        {
            var dicom = image.ImageSource as ViewerDicomSource;
            var isFusion = image.Fusion != FusionLut.None && image.FusionImage != null;
            var source = isFusion ? image.FusionImage : dicom;
            var pixels = source.PixelData;
            if (pixels == null || pixels.Pixels == IntPtr.Zero)
            {
                return null;
            }
            var param = dicom.GetCalibration(center);
            var radius = _radius / Math.Min(param.PixelSpacingX, param.PixelSpacingY);
            var info = pixels.LevelInfo;
            double factor = 1;
            if (isFusion && source.SUVInfo != null && source.SUVInfo.ScaleFactor > 0)
            {
                factor = source.SUVInfo.ScaleFactor;
            }
            double sum = 0;
            double max = double.NaN;
            int count = 0;
            var solid = true;
            unsafe
            {
                var values = (short*)pixels.Pixels;
                for (var y = (int)Math.Floor(center.Y - radius); y <= (int)Math.Ceiling(center.Y + radius); y++)
                {
                    for (var x = (int)Math.Floor(center.X - radius); x <= (int)Math.Ceiling(center.X + radius); x++)
                    {
                        if ((x - center.X) * (x - center.X) + (y - center.Y) * (y - center.Y) > radius * radius)
                        {
                            continue;
                        }
                        var point = new Point(x, y);
                        if (isFusion)
                        {
                            point = source.Dicom3DInfo.PatientToImage(dicom.Dicom3DInfo.ImageToPatient(x, y));
                        }
                        var px = (int)Math.Round(point.X);
                        var py = (int)Math.Round(point.Y);
                        if (px < 0 || py < 0 || px >= source.Width || py >= source.Height)
                        {
                            solid = false;
                            continue;
                        }
                        double value = values[py * source.Width + px];
                        if (info.Rescaling)
                        {
                            value = value * info.RescaleSlope + info.RescaleIntercept;
                        }
                        value *= factor;
                        sum += value;
                        max = double.IsNaN(max) || value > max ? value : max;
                        count++;
                    }
                }
            }
            return new ROIData { IsFusion = isFusion, IsSolid = solid, Average = count > 0 ? sum / count : double.NaN, Maximum = max };
        }
    }
}
