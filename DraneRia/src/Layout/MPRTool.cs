/*
 * Switches a tile between an original image series and derived views built from it: reformatted
 * planes (coronal, sagittal, axial) or intensity projections (maximum, average, minimum).
 * GetMPRData collects the series' slices that share orientation and spacing into one volume, fills
 * gaps with null placeholders, and caches the result on the parent series. GetMPRSeries builds the
 * derived series for a kind once and stores it in MPRData.Series. SetMPR loads it into the tile's
 * control, reapplies any fusion overlay and updates the toolbar. MPRKind.None leads back to the
 * original series.
 */
using System.Numerics;
using System.Windows.Input;
using DraneRia.Images;
using DraneRia.ViewModels;
using DraneRia.DataAccess;
using DraneRia.Forms;
using System.Windows;
using System.Linq;
using System;
using System.Collections.Generic;

namespace DraneRia.Layout
{
    public class MPRTool : ClickTool
    {
        private readonly MPRKind _kind;
        private ShortCutOperation _operation;

        public MPRTool(MPRKind kind)
        {
            _kind = kind;
            // The kind-to-shortcut mapping sets Operation; a kind not listed leaves _operation at
            // its default value.
            switch (kind)
            {
                case MPRKind.None: _operation = ShortCutOperation.MPRNoReconstruction; break;
                case MPRKind.Coronal: _operation = ShortCutOperation.MPRCoronal; break;
                case MPRKind.Sagittal: _operation = ShortCutOperation.MPRSagittal; break;
                case MPRKind.Axial: _operation = ShortCutOperation.MPRAxial; break;
                case MPRKind.Maximum: _operation = ShortCutOperation.MIP; break;
                case MPRKind.Average: _operation = ShortCutOperation.AvgIP; break;
                case MPRKind.Minimum: _operation = ShortCutOperation.MinIP; break;
            }
        }

        public override void Apply(TileItem tileItem)
        {
            SetMPR(tileItem, _kind);
        }

        public override ShortCutOperation Operation
        {
            get { return _operation; }
        }

        static void ShowMPRAlert()
        {
            MessageDialogs.Show(AppManager.Instance.LastActiveWorkspace,
                "Source images must be 8-bit or 16-bit monochrome images with regular slice interval and all DICOM information present.",
                "MPR", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Returns the volume data behind a derived image, the cached volume of the parent series,
        /// or a new volume. It returns null when the base image lacks position data, allocates more
        /// than 16 bits, or too few slices remain after filtering.
        /// </summary>
        public static MPRData GetMPRData(ViewerDicomSource baseImage)
        {
            if (baseImage is ViewerDicomMPR)
            {
                return (baseImage as ViewerDicomMPR).MPRData;
            }

            if (baseImage is ViewerDicomIP)
            {
                return (baseImage as ViewerDicomIP).MPRData;
            }

            // This check runs after the derived-image cases, so derived images always return their
            // own data.
            if (!baseImage.Dicom3DInfo.HasPositions || baseImage.Info.PixelBitsAllocated > 16)
            {
                return null;
            }

            if (baseImage.ParentSeries.MPRData != null)
            {
                return baseImage.ParentSeries.MPRData;
            }

            Cursor oldCursor = Mouse.OverrideCursor;
            // The wait cursor is restored before returning on every non-throwing path below.
            Mouse.OverrideCursor = Cursors.Wait;

            string seriesUid = baseImage.Info.SeriesInstanceUid;
            Dicom3DInfo baseInfo = baseImage.Dicom3DInfo;
            // A slice is kept only if it matches the base image's bits allocated and series UID,
            // has positions, and has row and column orientation vectors and pixel spacing within
            // 0.01 of the base image's. Kept slices are sorted by their position projected on the
            // slice normal, which puts them in order along the stacking direction.
            ViewerDicomImage[] slices = baseImage.ParentSeries.Items.ToArray().Where(t => baseImage.Info.PixelBitsAllocated == t.Info.PixelBitsAllocated && t.Info.SeriesInstanceUid.Equals(seriesUid) && t.Dicom3DInfo.HasPositions && (baseInfo.ColIOP - t.Dicom3DInfo.ColIOP).Length() < 0.01 && (baseInfo.RowIOP - t.Dicom3DInfo.RowIOP).Length() < 0.01 && Math.Abs(baseInfo.PixelSpacing.X - t.Dicom3DInfo.PixelSpacing.X) < 0.01 && Math.Abs(baseInfo.PixelSpacing.Y - t.Dicom3DInfo.PixelSpacing.Y) < 0.01).Select(t => t as ViewerDicomImage).OrderBy(t => Vector3.Dot(t.Dicom3DInfo.IPP, t.Dicom3DInfo.NrmIOP)).ToArray();

            MPRData data = null;
            // At least three slices are needed; fewer leaves data null.
            if (slices.Count() > 2)
            {
                // From index 2 onward, a slice within 0.1 of the last kept position is nulled as a
                // duplicate. The smallest remaining distance becomes the slice thickness.
                float thickness = float.MaxValue;
                Vector3 ipp = slices[0].Dicom3DInfo.IPP;
                for (int k = 2; k < slices.Length; k++)
                {
                    float dist = (slices[k].Dicom3DInfo.IPP - ipp).Length();
                    if (dist < 0.1)
                    {
                        slices[k] = null;
                    }
                    else
                    {
                        ipp = slices[k].Dicom3DInfo.IPP;
                        if (dist < thickness)
                        {
                            thickness = dist;
                        }
                    }
                }

                // Each missing slice in a larger jump gets a null entry. For example, with
                // thickness 2 and a jump of 6: 6-2=4 is greater than 0.5, so a null is added and 2
                // remains; 2 is greater than 0.5, so a second null is added and 0 remains. Then
                // the slice itself is added. A jump of 2.4 leaves 0.4 and adds no null.
                List<ViewerDicomImage> correctedSlices = new List<ViewerDicomImage>() { slices[0] };
                bool hasGap = false;
                ipp = slices[0].Dicom3DInfo.IPP;
                for (int i = 1; i < slices.Length; i++)
                {
                    if (slices[i] != null)
                    {
                        float dist = (slices[i].Dicom3DInfo.IPP - ipp).Length();
                        ipp = slices[i].Dicom3DInfo.IPP;
                        // Remaining near-duplicates within 0.1 are skipped, and ipp still moves to
                        // their position.
                        if (dist > 0.1)
                        {
                            dist -= thickness;
                            while (dist > thickness / 4)
                            {
                                dist -= thickness;
                                correctedSlices.Add(null);
                                hasGap = true;
                            }
                            correctedSlices.Add(slices[i]);
                        }
                    }
                }
                // The count includes null placeholders, and hasGap tells MPRData that some exist.
                if (correctedSlices.Count() > 2)
                {
                    baseImage.ParentSeries.MPRData = new MPRData(correctedSlices.ToArray(), baseImage.Width, baseImage.Height, thickness, hasGap);
                    data = baseImage.ParentSeries.MPRData;
                }
            }

            Mouse.OverrideCursor = oldCursor;
            return data;
        }

        /// <summary>
        /// Returns null when no volume can be built, showing the warning first if showAlert is set.
        /// Otherwise the series for the kind is built on first request and reused afterwards.
        /// </summary>
        public static ImageSeriesModel GetMPRSeries(ViewerDicomSource baseImage, MPRKind kind, bool showAlert)
        {
            MPRData data = GetMPRData(baseImage);
            if (data == null)
            {
                if (showAlert)
                {
                    ShowMPRAlert();
                }
                return null;
            }

            if (data.Series[kind] == null)
            {
                // Kinds ordered at or after Maximum (the projection kinds in the constructor's
                // mapping) get a rotating projection series; the others get a plane series.
                data.Series[kind] = kind >= MPRKind.Maximum ? InitIPSeries(data, kind) : InitMPRSeries(data, kind);
            }
            return data.Series[kind];
        }

        /// <summary>
        /// Builds 24 projection images at 15-degree steps over 360 degrees. Each angle a below 180
        /// is paired with a+180, and each of the pair is linked as the other's MirrorImage. For
        /// example, angle 30 goes to index 2 and its mirror at 210 goes to index 14.
        /// </summary>
        private static ImageSeriesModel InitIPSeries(MPRData data, MPRKind kind)
        {
            ImageSeriesModel parentSeries = data.Slices[0].ParentSeries.SeriesModel;
            ImageSeriesModel series = new ImageSeriesModel(ImageSeriesType.Study, null, parentSeries.SeriesName, data.Slices[0].Info.Modality,
                parentSeries.IsHistorical, parentSeries.ProcedureIds, false, null, parentSeries, parentSeries.Encounter);

            // Every derived image takes the create date of the parent series' first image.
            DateTime createDate = data.Slices[0].ParentSeries.SeriesModel.Images[0].CreateDate;

            int step = 15;
            ViewerDicomIP[] images = new ViewerDicomIP[360 / step];
            for (int angle = 0; angle < 180; angle += step)
            {
                ViewerDicomIP image = new ViewerDicomIP(data, angle, kind);
                images[angle / step] = image;
                image.MirrorImage = new ViewerDicomIP(data, 180 + angle, kind);
                image.MirrorImage.MirrorImage = image;
                images[(angle + 180) / step] = image.MirrorImage;
            }
            for (int i = 0; i < images.Length; i++)
            {
                series.AddImage(-1, new ImageElement(i, false, createDate, FileType.Study, images[i]));
            }

            series.UpdateTitle();
            return series;
        }

        /// <summary>
        /// Builds one plane image per pixel-spacing step along normAxis, the cross product of the
        /// in-plane axes. That gives (0,1,0) for coronal, (-1,0,0) for sagittal and (0,0,1) for the
        /// default axial case. Positions start from the volume's ImagePatientPosition plus a
        /// kind-specific corner offset.
        /// </summary>
        private static ImageSeriesModel InitMPRSeries(MPRData data, MPRKind kind)
        {
            ImageSeriesModel parentSeries = data.Slices[0].ParentSeries.SeriesModel;
            ImageSeriesModel series = new ImageSeriesModel(ImageSeriesType.Study, null, parentSeries.SeriesName, data.Slices[0].Info.Modality,
                parentSeries.IsHistorical, parentSeries.ProcedureIds, false, null, parentSeries, parentSeries.Encounter);

            Vector3 sideAxis, vertAxis, startPosition;
            switch (kind)
            {
                case MPRKind.Coronal:
                    sideAxis = new Vector3(1, 0, 0); vertAxis = new Vector3(0, 0, -1);
                    startPosition = new Vector3(0, data.Size.Y, data.Size.Z);
                    break;
                case MPRKind.Sagittal:
                    sideAxis = new Vector3(0, 1, 0); vertAxis = new Vector3(0, 0, -1);
                    startPosition = new Vector3(0, 0, data.Size.Z);
                    break;
                default:
                    sideAxis = new Vector3(1, 0, 0); vertAxis = new Vector3(0, 1, 0);
                    startPosition = new Vector3(0, 0, data.Size.Z);
                    break;
            }
            startPosition = data.ImagePatientPosition + startPosition;

            Vector3 normAxis = Vector3.Cross(sideAxis, vertAxis);
            Vector3 step = normAxis * data.PixelSpacing;
            // width is the number of planes: the volume's extent along normAxis divided by the
            // pixel spacing.
            int width = (int)(normAxis * data.SizeLength / data.PixelSpacing).Length();

            DateTime createDate = data.Slices[0].ParentSeries.SeriesModel.Images[0].CreateDate;
            // Images are added from index width down to 1; plane i sits (i-1) steps back from
            // startPosition, so the last one added lies at startPosition.
            for (int i = width; i > 0; i--)
            {
                series.AddImage(-1, new ImageElement(i, false, createDate, FileType.Study,
                        new ViewerDicomMPR(data, i, startPosition - (i - 1) * step, kind, sideAxis, vertAxis)));
            }

            series.UpdateTitle();
            // Opens at the middle image; for example, 100 images give 49.
            series.LastShownImage = series.Images.Count / 2 - 1;
            return series;
        }

        /// <summary>
        /// Loads the series for the kind into the item's tile control, or loads the original series
        /// back for MPRKind.None. Nothing happens when the tile has no image or shows FakeBitmap.
        /// </summary>
        protected void SetMPR(TileItem item, MPRKind kind)
        {
            if (item.Image == null || item.Image.ImageSource.Image == ViewerImageSource.FakeBitmap)
            {
                return;
            }

            bool changed = false;
            if (kind != MPRKind.None)
            {
                ViewerDicomSource viewerDicomSource = item.Image.ImageSource as ViewerDicomSource;
                ImageSeriesModel series = viewerDicomSource != null ? GetMPRSeries(viewerDicomSource, kind, true) : null;
                if (series != null)
                {
                    // The fusion settings are read before LoadSeries replaces the image, and they
                    // are reapplied afterwards.
                    FusionLut oldFusion = item.Image.Fusion;
                    byte oldWeight = item.Image.FusionWeight;
                    short oldMaxPercent = item.Image.MaxPixelPercent;

                    item.TileControl.LoadSeries(series, series.LastShownImage, false, false,oldFusion == FusionLut.None);
                    if (oldFusion != FusionLut.None)
                    {
                        // When the fusion tool reports failure, every tile in the control is
                        // redrawn.
                        if (!(AppManager.Instance.ToolManager.FusionTool.Tool as FusionTool).Apply(item, oldFusion, oldWeight, oldMaxPercent))
                        {
                            foreach (TileItem tileItem in item.TileControl.Items)
                            {
                                tileItem.Draw(TileHostLayer.All);
                            }
                        }
                    }
                        
                    changed = true;
                }
            }
            else if (item.Image.ImageSource is ViewerDicomMPR)
            {
                // The original series is found through the volume's first slice.
                ImageSeriesModel series = (item.Image.ImageSource as ViewerDicomMPR).MPRData.Slices[0].ParentSeries.SeriesModel;
                item.TileControl.LoadSeries(series, series.LastShownImage, false, false, true);
                changed = true;
            }
            else if (item.Image.ImageSource is ViewerDicomIP)
            {
                ImageSeriesModel series = (item.Image.ImageSource as ViewerDicomIP).MPRData.Slices[0].ParentSeries.SeriesModel;
                item.TileControl.LoadSeries(series, series.LastShownImage, false, false, true);
                changed = true;
            }

            // The toolbar is updated only when a series was actually loaded.
            if (changed)
            {
                AppManager.Instance.ToolbarViewModel.CurrentTileChanged(item);
                AppManager.Instance.ToolbarViewModel.CheckSync(item);
                AppManager.Instance.ToolbarViewModel.CheckTileGraph(item, true);
            }
        }
    }
}
