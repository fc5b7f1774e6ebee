/*
 * Keeps tiles across all workspace windows aligned with a base tile while checked, and unchains
 * every tile when unchecked. Each toggle saves the state as "SynchroView" and enables or disables
 * SyncStackTool to match. For each other tile, alignment first looks for the image whose centre
 * lies closest in patient space on a parallel plane. Failing that, it takes one with the same
 * laterality and view position. Failing both, chained tiles take the base tile's start index.
 */
using System;
using System.Numerics;

using DraneRia.Forms;
using DraneRia.Images;

namespace DraneRia.Layout
{
  public class SyncViewTool : ToggleTool
  {
    public void Check(TileItem baseTile)
    {
      if(this.IsChecked)
      {
        this.SyncView(baseTile);
      }
      else
      {
        foreach(WorkareaWindow window in AppManager.Instance.Workspaces)
        {
          foreach(TileControl tile in window.TileScreen.Items)
          {
            tile.IsChained = false;
          }
        }
      }
    }
    public override ShortCutOperation Operation
    {
      get
      {
        return ShortCutOperation.SyncView;
      }
    }
    protected override void CheckedChanged()
    {
      WorkareaConfigManager.SaveBoolParam("SynchroView", IsChecked);
      // The tool's BaseTileItem is used when set; otherwise the currently selected item is used.
      this.Check(this.BaseTileItem ?? AppManager.Instance.SelectedItem);

      AppManager.Instance.ToolManager.SyncStackTool.IsEnabled = this.IsChecked;
    }
    private void SyncView(TileItem baseTile)
    {
      // Nothing happens without a base image. Tiles with no series, and the base tile's own
      // control, are skipped.
      if(baseTile != null && baseTile.Image != null)
      {
        foreach(WorkareaWindow window in AppManager.Instance.Workspaces)
        {
          foreach(TileControl tile in window.TileScreen.Items)
          {
            if(tile.Series == null)
              continue;

            if(!(tile == baseTile.TileControl))
            {
              this.SelectSyncronizedTile(tile, baseTile);
            }
          }
        }
      }
    }
    private void SelectSyncronizedTile(TileControl control, TileItem baseItem)
    {
      ViewerDicomSource baseSource = baseItem.Image.ImageSource as ViewerDicomSource;
      if(baseSource != null)
      {
        // Image centres are mapped to patient coordinates only when the base image has position
        // data; otherwise only the laterality and view position fallback can match.
        bool baseMatch = baseSource.Dicom3DInfo.HasPositions;
        Vector3 basePosition = baseMatch
          ? baseSource.Dicom3DInfo.ImageToPatient(baseSource.Width / 2.0f, baseSource.Height / 2.0f)
          : default(Vector3);

        int closestIndex = -1;
        float minDistance = float.MaxValue;
        int index = 0;
        foreach(TileImage itemImage in control.Images)
        {
          if(itemImage.ImageSource is ViewerDicomSource source)
          {
            // Distances are compared only between images whose planes are parallel to the base,
            // measured centre to centre.
            if(baseMatch && baseSource.Dicom3DInfo.IsParallelTo(source.Dicom3DInfo))
            {
              var itemPosition = source.Dicom3DInfo.ImageToPatient(source.Width / 2.0f, source.Height / 2.0f) - basePosition;
              float distance = itemPosition.Length();
              if(minDistance > distance)
              {
                minDistance = distance;
                closestIndex = index;
              }
            }
            else if(closestIndex == -1 && !string.IsNullOrEmpty(source.Info.Laterality) && source.Info.Laterality.Equals(baseSource.Info.Laterality) && !string.IsNullOrEmpty(source.Info.ViewPosition) && source.Info.ViewPosition.Equals(baseSource.Info.ViewPosition))
            {
              // The first image matching both laterality and view position is taken only while
              // nothing has matched yet. A later parallel image can still replace it, because
              // minDistance is still at float.MaxValue.
              closestIndex = index;
            }

          }
          index++;
        }
        if(closestIndex >= 0)
        {
          // The shift is relative: a closest index of 7 with a start index of 3 shifts by 4.
          control.ShiftStartIndex(closestIndex - control.StartImageIndex, false);

          return;
        }
      }

      // With no match, chained tiles copy the base tile's start: a base start of 5 and this tile's
      // start of 2 give a shift of 3.
      if(baseItem.TileControl.IsChained && control.IsChained)
      {
        control.ShiftStartIndex(baseItem.TileControl.StartImageIndex - control.StartImageIndex, false);
      }
    }
  }
}
