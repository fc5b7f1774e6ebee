/*
 * Holds one screen's tile grid for a hanging protocol: its Rows and Cols, the layouts placed in
 * it, and a back-reference to the owning protocol. Changing Rows or Cols leaves Layouts untouched;
 * HangingProtocol.CheckSpaces rebuilds the collection to match.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.ComponentModel;

namespace DraneRia.Layout
{
  [Serializable]
  public class HangingProtocolSpace : INotifyPropertyChanged
  {
    private int _rows;
    private int _cols;
    private ObservableCollection<HangingProtocolLayout> _layouts = new ObservableCollection<HangingProtocolLayout>();
    /// <summary>
    /// Set by HangingProtocol.CheckSpaces and excluded from XML, so it is null on a space read from
    /// XML until that method runs.
    /// </summary>
    [XmlIgnore]
    public HangingProtocol Protocol;

    public int Rows
    {
      get { return _rows; }
      set 
      { 
        if(_rows != value)
        {
          _rows = value;
          OnPropertyChanged("Rows");
        }
      }
    }
    public int Cols
    {
      get { return _cols; }
      set 
      {
        if (_cols != value)
        {
          _cols = value;
          OnPropertyChanged("Cols");
        }
      }
    }
    public ObservableCollection<HangingProtocolLayout> Layouts 
    {
      get { return _layouts; }
      set
      {
        // Only a new collection reference raises this event; items added or removed are reported
        // by the collection itself.
        if(_layouts != value)
        {
          _layouts = value;
          OnPropertyChanged("Layouts");
        }
      }
    }

    [XmlIgnore]
    public string Name { get; set; }

    [field: NonSerialized]
    public event PropertyChangedEventHandler PropertyChanged;
    protected virtual void OnPropertyChanged(string propertyName)
    {
      PropertyChangedEventHandler eh = PropertyChanged;
      if (eh != null)
      {
        eh(this, new PropertyChangedEventArgs(propertyName));
      }
    }
  }
}
