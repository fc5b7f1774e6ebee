/*
 * A click tool that removes all annotation graphics from the DICOM source shown in a tile. It
 * marks the source for saving when any removed annotation had been loaded, and refreshes
 * annotation visibility only when something was actually removed.
 */
namespace DraneRia.Layout.ToolManagment.Tools
{
  using System.Linq;

  using Images;

  using Controls;

  public class DeleteAllAnnotationsTool : ClickTool, System.ComponentModel.INotifyPropertyChanged
  {
    public override void Apply(TileItem tileItem)
    {
      if (tileItem != null && tileItem.Image != null)
      {
        // Only a DICOM-backed source holds graph tools, so for any other source type, or an empty
        // tile, the click does nothing.
        var item = tileItem.Image.ImageSource as ViewerDicomSource;
        if (item != null)
        {
          if(tileItem.GraphTools != null)
            tileItem.GraphTools.RemoveAll(t => t.ToolType == ToolType.Measurement);
          // The flag is OR-ed, so it can only be raised here, never cleared; it turns on when at
          // least one annotation on the source came from a load.
          item.GraphToolNeedSave |= item.GraphTools.FirstOrDefault(t => t.ToolType == ToolType.Annotations && t.IsLoaded) !=null;
          // RemoveAll returns the number removed, so an image with no annotations skips the
          // visibility refresh.
          if (item.GraphTools.RemoveAll(t => t.ToolType == ToolType.Annotations) > 0)
            AppManager.Instance.AnnotationsVisibleUpdate(true);
        }
      }
    }

    public override string Name
    {
      get
      {
        return "Delete Annotations";
      }
    }

    public override ShortCutOperation Operation
    {
      get
      {
        return ShortCutOperation.DeleteAllAnnotations;
      }
    }

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
      var handler = PropertyChanged;
      if (handler != null)
        handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
  }
}
