/*
 * Holds one hanging protocol: its descriptive fields, one space per application workspace, and the
 * layout selected for editing. CheckSpaces reshapes the space list to match
 * AppManager.Instance.Workspaces and rebuilds each space's layout grid. WorkSpaces then reads that
 * list by screen index. Setters raise PropertyChanged only on a real change, but the Spaces setter
 * raises nothing, so CheckSpaces sends the notification for the list instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using DraneRia.Forms;

namespace DraneRia.Layout
{
  [Serializable]
  public class HangingProtocol : INotifyPropertyChanged
  {
    private string _name;
    private string _modality;
    private string _description;

    private int _selectKind;
    private int _historyParam = 2;

    private List<HangingProtocolSpace> _spaces = new List<HangingProtocolSpace>();
    private HangingProtocolLayout _currentLayout;

    public void AddSpace(HangingProtocolSpace space)
    {
      _spaces.Add(space);
    }

    public void CheckSpaces()
    {
      var wa = AppManager.Instance.Workspaces;
      var wc = wa.Count;
      // Missing spaces copy Rows and Cols from the workspace at the same index, and surplus spaces
      // at the end are dropped; spaces that already exist keep their own Rows and Cols.
      if(_spaces.Count < wc)
      {
        while (_spaces.Count < wc)
        {
          _spaces.Add(new HangingProtocolSpace() { Rows = wa[_spaces.Count].TileScreen.Rows, Cols = wa[_spaces.Count].TileScreen.Cols });
        }
      }
      else
      {
        _spaces = _spaces.Take(wc).ToList();
      }
      foreach (var s in _spaces)
      {
        // A new collection per space drops layouts outside the grid, while a layout with a
        // matching Col and Row is reused with all its settings; if several match, only the first
        // survives.
        ObservableCollection<HangingProtocolLayout> lst = new ObservableCollection<HangingProtocolLayout>();
        // Protocol is excluded from XML, so a space read from XML gets its owner only here.
        s.Protocol = this;
        // Columns form the outer loop, so for Rows 2 and Cols 3 the (col,row) order is (0,0),
        // (0,1), (1,0), (1,1), (2,0), (2,1).
        for (int i = 0; i < s.Cols; i++)
        {
          for (int j = 0; j < s.Rows; j++)
          {
            var e = s.Layouts.FirstOrDefault(t => t.Col == i && t.Row == j);
            if (e == null)
            {
              e = new HangingProtocolLayout();
              e.Col = i;
              e.Row = j;
            }
            lst.Add(e);
          }
        }
        s.Layouts = lst;
      }
      OnPropertyChanged("Spaces");
    }

    public string Name 
    { 
      get => _name;
      set
      {
        if (_name != value)
        { 
          _name = value;
          OnPropertyChanged("Name");
        }
      }
    }
    public string Modality 
    { 
      get => _modality;
      set
      {
        if (_modality != value)
        {
          _modality = value;
          OnPropertyChanged("Modality");
        }
      }
    }
    public string Description 
    { 
      get => _description;
      set
      {
        if (_description != value)
        {
          _description = value;
          OnPropertyChanged("Description");
        }
      }
    }

    public int HistoryParam
    {
      get => _historyParam;
      set
      {
        if (_historyParam != value)
        {
          _historyParam = value;
          OnPropertyChanged("HistoryParam");
        }
      }
    }

    public List<HangingProtocolSpace> Spaces 
    { 
      get => _spaces; 
      set => _spaces = value; 
    }
    [XmlIgnore]
    public int SelectKind
    {
      get => _selectKind;
      set
      {
        if (_selectKind != value)
        {
          _selectKind = value;
          OnPropertyChanged("SelectKind");
        }
      }
    }
    
    [XmlIgnore]
    public HangingProtocolSpace[] WorkSpaces
    {
      get
      {
        // Each read renames the spaces "Screen 1", "Screen 2" and so on; Spaces must hold at least
        // ScreenCount entries or the indexing throws.
        HangingProtocolSpace[] res = new HangingProtocolSpace[AppManager.Instance.ScreenCount];
        for (int i = 0; i < AppManager.Instance.ScreenCount; i++)
        {
          var s = this._spaces[i];
          res[i] = s;
          s.Name = "Screen " + (i + 1).ToString();
        }
        return res;
      }
    }

    [XmlIgnore]
    public HangingProtocolLayout CurrentLayout 
    { 
      get => _currentLayout;
      set
      {
        // Clearing the old layout's IsSelected before setting the new one keeps at most one layout
        // flagged through this property, and null clears the selection.
        if(_currentLayout != value)
        {
          if (_currentLayout != null)
          {
            _currentLayout.IsSelected = false;
          }
          _currentLayout = value;
          if (_currentLayout != null)
          {
            _currentLayout.IsSelected = true;
          }
          OnPropertyChanged("CurrentLayout");
        }
      }
    }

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
