/*
 * A click tool that removes every measurement graphic from both the tile's own graph tool list and
 * its DICOM source's list. It refreshes annotation visibility when the source list lost at least
 * one entry. It also carries an IsActive flag that raises PropertyChanged only on a real change.
 */
namespace DraneRia.Layout.ToolManagment.Tools
{
  using Controls;

  using Images;

  using ViewModels;

  public class DeleteAllMeasurementsTool : ClickTool, System.ComponentModel.INotifyPropertyChanged
  {
    private bool _isActive;
    public override void Apply(TileItem tileItem)
    {
      if (tileItem != null && tileItem.Image != null)
      {
        var item = tileItem.Image.ImageSource as ViewerDicomSource;
        if (item != null)
        {
          // The tile's list is checked for null before use.
          if(tileItem.GraphTools != null)
            tileItem.GraphTools.RemoveAll(t => t.ToolType == ToolType.Measurement);
          // Only the source list's removal count decides the refresh; removals from the tile's
          // list alone don't trigger it.
          if (item.GraphTools.RemoveAll(t => t.ToolType == ToolType.Measurement) > 0)
            AppManager.Instance.AnnotationsVisibleUpdate(true);
        }
      }
    }

    public override string Name
    {
      get
      {
        return "Delete Measurements";
      }
    }

    public override ShortCutOperation Operation
    {
      get
      {
        return ShortCutOperation.DeleteAllMeasurements;
      }
    }

    public bool IsActive
    {
      get { return _isActive; }
      set
      {
        // Assigning the current value returns without notifying, so bound listeners see only real
        // changes.
        if (_isActive != value)
        {
          _isActive = value;
          OnPropertyChanged("IsActive");
        }
      }
    }

    protected virtual void OnPropertyChanged(string propertyName)
    {
      // Copying the delegate to a local keeps the null check and the call on the same instance
      // even if the last subscriber detaches in between.
      var handler = PropertyChanged;
      if (handler != null)
        handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
  }
}
