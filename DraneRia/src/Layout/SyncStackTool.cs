/*
 * Toggles chaining of the clicked tile's control, but only while IsEnabled is true. SyncViewTool
 * sets IsEnabled to follow its own checked state. IsEnabled raises PropertyChanged only when the
 * value actually changes, so bindings get no repeated notifications.
 */
using System.ComponentModel;

namespace DraneRia.Layout
{
  public class SyncStackTool : ClickTool, INotifyPropertyChanged
  {
    private bool _isEnabled;

    public override void Apply(TileItem tileItem)
    {
      if(this.IsEnabled)
        tileItem.TileControl.IsChained = !tileItem.TileControl.IsChained;
    }
    public bool IsEnabled
    {
      get
      {
        return _isEnabled;
      }
      set
      {
        if(_isEnabled != value)
        {
          _isEnabled = value;
          this.OnPropertyChanged("IsEnabled");
        }
      }
    }
    public override ShortCutOperation Operation
    {
      get
      {
        return ShortCutOperation.SyncStackList;
      }
    }
    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
      PropertyChangedEventHandler handler = PropertyChanged;
      if(handler != null)
      {
        handler(this, new PropertyChangedEventArgs(propertyName));
      }
    }
  }
}
