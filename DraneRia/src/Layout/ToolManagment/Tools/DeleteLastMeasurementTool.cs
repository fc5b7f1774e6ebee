/*
 * A click tool that undoes the most recently added graphic of any type on a tile's DICOM source by
 * removing the last entry of its graph tool list.
 */
namespace DraneRia.Layout.ToolManagment.Tools
{
  using System.Linq;

  using Controls;

  using Images;

  public class DeleteLastMeasurementTool : ClickTool
  {
    public override void Apply(TileItem tileItem)
    {
      if (tileItem == null || tileItem.Image == null)
        return;
      var data = tileItem.Image.ImageSource as ViewerDicomSource;
      if (data == null)
        return;
      // An empty list gives -1 and nothing is removed; three graphics give index 2.
      var del = data.GraphTools.Count - 1;
      if (del >= 0)
      {
        var lastTool = (tileItem.Image.ImageSource as ViewerDicomSource).GraphTools[del];
        (tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.RemoveAt(del);
        // Only a loaded annotation, on an encounter that has storages, marks the source for
        // saving; measurements leave the flag as it was.
        if (lastTool.ToolType == ToolType.Annotations && tileItem.TileControl.Series.Encounter.Storages != null && tileItem.TileControl.Series.Encounter.Storages.Any())
          data.GraphToolNeedSave |= lastTool.IsLoaded;
        AppManager.Instance.AnnotationsVisibleUpdate(true);
      }
    }

    public override string Name
    {
      get
      {
        return "Delete Last Measurement";
      }
    }

    public override ShortCutOperation Operation
    {
      get
      {
        return ShortCutOperation.DeleteLastMeasurement;
      }
    }
  }
}
