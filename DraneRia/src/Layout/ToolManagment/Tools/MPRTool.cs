/*
 * Switches a tile between a source series and series derived from its slices, either planar
 * reconstructions or intensity projections, with MPRKind.None returning to the source. GetMPRData
 * gathers compatible 16-bit slices into a regularly spaced stack cached on the parent series.
 * GetMPRSeries builds each derived series once and caches it in that stack data. SetMPR loads the
 * result into the tile, carries over any fusion setting, then updates the toolbar.
 */
namespace DraneRia.Layout.ToolManagment.Tools
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Numerics;
  using System.Windows;
  using System.Windows.Input;

  using Forms;
  using Images;
  using ViewModels;

  using Controls;

  using DraneRia.DataAccess;

  public class MPRTool : ClickTool
  {
    private readonly MPRKind _kind;
    private readonly ShortCutOperation _operation;
    private readonly string _name;
    /// <summary>
    /// Each kind fixes the display name and shortcut operation; a kind outside these cases leaves
    /// both at their defaults.
    /// </summary>
    public MPRTool(MPRKind kind)
    {
      _kind = kind;
      switch (kind)
      {
        case MPRKind.None:
          _name = "No Reconstruction";
          _operation = ShortCutOperation.MPRNoReconstruction;
          break;
        case MPRKind.Coronal:
          _name = "Coronal";
          _operation = ShortCutOperation.MPRCoronal;
          break;
        case MPRKind.Sagittal:
          _name = "Sagittal";
          _operation = ShortCutOperation.MPRSagittal;
          break;
        case MPRKind.Axial:
          _name = "Axial";
          _operation = ShortCutOperation.MPRAxial;
          break;
        case MPRKind.Maximum:
          _name = "Maximum Intensity Projection";
          _operation = ShortCutOperation.MIP;
          break;
        case MPRKind.Average:
          _name = "Average Intensity Projection";
          _operation = ShortCutOperation.AvgIP;
          break;
        case MPRKind.Minimum:
          _name = "Minimum Intensity Projection";
          _operation = ShortCutOperation.MinIP;
          break;
      }
    }

    public override void Apply(TileItem tileItem)
    {
      SetMPR(tileItem, _kind);
    }

    public override string Name
    {
      get
      {
        return _name;
      }
    }
    public override ShortCutOperation Operation
    {
      get
      {
        return _operation;
      }
    }


    private static void ShowMPRAlert()
    {
      MessageDialogs.Show(AppManager.Instance.LastActiveWorkspace, "Source images must be 16-bit monochrome images with regular slice interval and all DICOM information present.", "MPR", MessageBoxButton.OK, MessageBoxImage.Exclamation);
    }

    /// <summary>
    /// A reconstructed or projected image hands back the stack it was built from. An image without
    /// position data, or not allocated 16 bits, gives null.
    /// </summary>
    public static MPRData GetMPRData(ViewerDicomSource baseImage)
    {
      if (baseImage is ViewerDicomMPR)
        return (baseImage as ViewerDicomMPR).MPRData;
      if (baseImage is ViewerDicomIP)
        return (baseImage as ViewerDicomIP).MPRData;
      if (!baseImage.Dicom3DInfo.HasPositions || baseImage.Info.PixelBitsAllocated != 16)
        return null;
      // The stack is built once per series and reused on later calls.
      if (baseImage.ParentSeries.MPRData != null)
        return baseImage.ParentSeries.MPRData;
      // A wait cursor shows during the slice scan and is put back before returning.
      var oldCursor = Mouse.OverrideCursor;
      Mouse.OverrideCursor = Cursors.Wait;
      var seriesUid = baseImage.Info.SeriesInstanceUid;
      var baseInfo = baseImage.Dicom3DInfo;
      // Keeps slices of the same series whose row and column orientations and pixel spacing match
      // the base image within 0.01. It orders them by position projected on the slice normal, that
      // is, by depth through the stack.
      var dicomfiles =
        (from t in baseImage.ParentSeries.Items.ToArray()
         where t.Info.PixelBitsAllocated == 16 && t.Info.SeriesInstanceUid.Equals(seriesUid) && t.Dicom3DInfo.HasPositions && (baseInfo.ColIOP - t.Dicom3DInfo.ColIOP).Length() < 0.01 && (baseInfo.RowIOP - t.Dicom3DInfo.RowIOP).Length() < 0.01 && Math.Abs(baseInfo.PixelSpacing.X - t.Dicom3DInfo.PixelSpacing.X) < 0.01 && Math.Abs(baseInfo.PixelSpacing.Y - t.Dicom3DInfo.PixelSpacing.Y) < 0.01
         select t as ViewerDicomFile
        ).OrderBy(t => Vector3.Dot(t.Dicom3DInfo.IPP, t.Dicom3DInfo.NrmIOP)).ToArray();
      MPRData data = null;
      // At least three matching slices are needed to attempt a volume.
      if (dicomfiles.Count() > 2)
      {
        // First pass: each slice is compared with a reference position that starts at the first
        // slice and moves to each slice kept. Slices closer than 0.1 are nulled as duplicates, and
        // the smallest kept gap becomes the slice interval.
        var interval = float.MaxValue;
        var ipp = dicomfiles[0].Dicom3DInfo.IPP;
        for (var i = 2; i < dicomfiles.Length; i++)
        {
          var d = (dicomfiles[i].Dicom3DInfo.IPP - ipp).Length();
          if (d < 0.1)
            dicomfiles[i] = null;
          else
          {
            ipp = dicomfiles[i].Dicom3DInfo.IPP;
            if (d < interval)
              interval = d;
          }
        }
        // Second pass: rebuilds the stack and inserts a null placeholder for each missing slice.
        // With interval 2 and a gap of 6, d becomes 4; the loop adds two nulls (4, then 2, both
        // above 0.5) and stops at 0.
        var list = new List<ViewerDicomFile>() { dicomfiles[0] };
        var hasEmpty = false;
        ipp = dicomfiles[0].Dicom3DInfo.IPP;
        for (var i = 1; i < dicomfiles.Length; i++)
        {
          if (dicomfiles[i] == null)
            continue;
          var d = (dicomfiles[i].Dicom3DInfo.IPP - ipp).Length();
          ipp = dicomfiles[i].Dicom3DInfo.IPP;
          // A gap above 0.1 but within a quarter interval of the expected spacing adds no
          // placeholder; with interval 2, a gap of 2.4 leaves d at 0.4.
          if (d > 0.1)
          {
            d -= interval;
            while (d > interval / 4)
            {
              d -= interval;
              list.Add(null);
              hasEmpty = true;
            }
            list.Add(dicomfiles[i]);
          }
        }
        // More than two entries, placeholders included, must remain; hasEmpty records whether any
        // were inserted.
        if (list.Count() > 2)
        {
          baseImage.ParentSeries.MPRData = new MPRData(list.ToArray(), interval, hasEmpty);
          data = baseImage.ParentSeries.MPRData;
        }
      }
      Mouse.OverrideCursor = oldCursor;
      return data;
    }

    /// <summary>
    /// Returns null, after the alert when requested, if no stack can be built; otherwise it returns
    /// the series for this kind, created on first request.
    /// </summary>
    public static ImageSeriesModel GetMPRSeries(ViewerDicomSource baseImage, MPRKind kind, bool showAlert)
    {
      var data = GetMPRData(baseImage);
      if (data == null)
      {
        if (showAlert)
          ShowMPRAlert();
        return null;
      }
      // Kinds whose value is 4 or more go to the projection builder; lower values go to planar
      // slicing.
      if (data.Series[kind] == null)
        data.Series[kind] = (int)kind >= 4 ? InitIPSeries(data, kind) : InitMPRSeries(data, kind);
      return data.Series[kind];
    }

    /// <summary>
    /// Builds a rotating projection: one image every 15 degrees, 24 in all. Each angle below 180 is
    /// linked both ways with its angle plus 180, stored at index angle/15; for example, 30 goes to
    /// index 2 and 210 to index 14.
    /// </summary>
    private static ImageSeriesModel InitIPSeries(MPRData data, MPRKind kind)
    {
      var baseSeries = data.Slices[0].ParentSeries.SeriesModel;
      var series = new ImageSeriesModel(ImageSeriesType.MPR, null, data.Slices[0].Info.Modality, baseSeries.IsHistorical, baseSeries.ProcedureIds, false, baseSeries, baseSeries.Encounter);
      // Every derived image shares the create date of the base series' first image.
      var seriesCreateDate = data.Slices[0].ParentSeries.SeriesModel.Images[0].CreateDate;
      var stepAngle = 15;
      var imgarr = new ViewerDicomIP[360 / stepAngle];
      for (var i = 0; i < 180; i += stepAngle)
      {
        var img = new ViewerDicomIP(data, i, kind);
        imgarr[i / stepAngle] = img;
        img.MirrorImage = new ViewerDicomIP(data, 180 + i, kind);
        img.MirrorImage.MirrorImage = img;
        imgarr[(i + 180) / stepAngle] = img.MirrorImage;
      }
      for (int i = 0; i < imgarr.Length; i++)
      {
        series.AddImage(-1, new ImageElement(i, false, seriesCreateDate, FileType.ImageDicom, imgarr[i]));
      }
      return series;
    }

    private static ImageSeriesModel InitMPRSeries(MPRData data, MPRKind kind)
    {
      var baseSeries = data.Slices[0].ParentSeries.SeriesModel;
      var series = new ImageSeriesModel(ImageSeriesType.MPR, null, data.Slices[0].Info.Modality, baseSeries.IsHistorical, baseSeries.ProcedureIds, false, baseSeries, baseSeries.Encounter);
      Vector3 stackImgDir;
      Vector3 nextRowDir;
      Vector3 pos;
      // Each kind sets the in-plane column and row directions in volume axes and a starting
      // corner; the default branch covers every kind not named.
      switch (kind)
      {
        case MPRKind.Coronal:
          stackImgDir = new Vector3(1, 0, 0);
          nextRowDir = new Vector3(0, 0, -1);
          pos = new Vector3(0, data.Size.Y, data.Size.Z);
          break;
        case MPRKind.Sagittal:
          stackImgDir = new Vector3(0, 1, 0);
          nextRowDir = new Vector3(0, 0, -1);
          pos = new Vector3(0, 0, data.Size.Z);
          break;
        default:
          stackImgDir = new Vector3(1, 0, 0);
          nextRowDir = new Vector3(0, 1, 0);
          pos = new Vector3(0, 0, data.Size.Z);
          break;
      }
      pos = data.ImagePatientPosition + pos;
      // The stack steps perpendicular to the image plane. For coronal, (1,0,0)×(0,0,-1) = (0,1,0);
      // for sagittal, (-1,0,0); for the default, (0,0,1).
      var stackDir = Vector3.Cross(stackImgDir, nextRowDir);
      var stackOrg = stackDir * data.PixelSpacing;
      var seriesCreateDate = data.Slices[0].ParentSeries.SeriesModel.Images[0].CreateDate;
      // The image count is the volume extent along the stack direction in pixel-spacing units,
      // truncated. Image i sits i-1 steps back from the starting corner, and numbering runs down
      // to 1.
      for (var i = (int)((stackDir * data.SizeLength / data.PixelSpacing).Length()); i > 0; i--)
      {
        series.AddImage(-1, new ImageElement(i, false, seriesCreateDate, FileType.ImageDicom, new ViewerDicomMPR(data, i, pos - ((i-1) * stackOrg), kind, stackImgDir, nextRowDir)));
      }
      // Display starts mid-stack; 100 images give index 49.
      series.LastShownImage = series.Images.Count / 2 - 1;
      return series;
    }

    protected void SetMPR(TileItem item, MPRKind kind)
    {
      if (item.Image == null)
        return;
      var needApply = false;
      if (kind != MPRKind.None)
      {
        var baseImage = item.Image.ImageSource as ViewerDicomSource;
        var series = baseImage == null ? null : GetMPRSeries(baseImage, kind, true);
        if (series != null)
        {
          // Fusion settings are read before LoadSeries replaces the image, then reapplied; if that
          // fails, every tile in the control is redrawn.
          var fusion = item.Image.Fusion;
          var weight = item.Image.FusionWeight;
          var maxPixelPercent = item.Image.MaxPixelPercent;
          item.TileControl.LoadSeries(series, series.LastShownImage, false, false, fusion == FusionLut.None);
          if (fusion != FusionLut.None && !(AppManager.Instance.ToolManager.FusionTool.Tool as FusionTool).Apply(item, fusion, weight, maxPixelPercent))
            foreach (var tile in item.TileControl.Items)
              tile.Draw(TileHostLayer.All);
          needApply = true;
        }
      }
      else if (item.Image.ImageSource is ViewerDicomMPR)
      {
        var series = (item.Image.ImageSource as ViewerDicomMPR).MPRData.Slices[0].ParentSeries.SeriesModel;
        item.TileControl.LoadSeries(series, series.LastShownImage, false, false, true);
        needApply = true;
      }
      else if (item.Image.ImageSource is ViewerDicomIP)
      {
        var series = (item.Image.ImageSource as ViewerDicomIP).MPRData.Slices[0].ParentSeries.SeriesModel;
        item.TileControl.LoadSeries(series, series.LastShownImage, false, false, true);
        needApply = true;
      }
      // The toolbar is updated only when the tile actually switched series.
      if (needApply)
      {
        AppManager.Instance.ToolbarViewModel.CurrentTileChanged(item);
        AppManager.Instance.ToolbarViewModel.CheckSync(item);
        AppManager.Instance.ToolbarViewModel.CheckTileGraph(item, true);
      }
    }
  }
}
