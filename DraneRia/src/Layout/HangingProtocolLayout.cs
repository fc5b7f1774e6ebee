/*
 * Describes what one tile of a hanging-protocol space shows: a source Type, descriptive strings,
 * an optional formula, an MPR reconstruction, fusion look-up and blend settings, a study step,
 * display toggles and a preset. HangingProtocol.CheckSpaces places instances in a grid by Col and
 * Row, and the owning protocol toggles IsSelected through its CurrentLayout. Compile turns Formula
 * into FormulaExpression plus the set of tags the formula reads. Changing Formula does not
 * recompile, so Compile must be called again afterwards. Members marked XmlIgnore, such as Element
 * and UsedTags, are runtime state that is not written to XML.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Windows.Controls;
using System.ComponentModel;
using DraneRia.Images;
using DraneRia.Forms;
using System.Collections.Generic;
using System.Windows;

namespace DraneRia.Layout
{
  [Serializable]
  public class HangingProtocolLayout : INotifyPropertyChanged
  {
    private int _type;
    private string _dicomModality;
    private MPRKind _reconstruction;
    private bool _isSyncView;

    private FusionLut _fusionLut;
    private byte _fusionWeight;
    /// <summary>
    /// Holds FusionMax times 100 as an integer, so FusionMax 25 is stored as 2500; the setter keeps
    /// it between 1 and 10000.
    /// </summary>
    private short _fusionMax;//%

    private string _seriesDescription;
    private string _studyDescription;
    private string _formula;
    private string _laterality;
    private string _viewPosition;
    private string _viewName;
    private string _stageName;
    private string _num;
    private int _studyStep;
    private bool _enablePresets;

    private bool _useQuadrantZoom;
    private bool _useCine;
    private bool _isSelected;

    [XmlIgnore]
    public bool IsSelected
    {
      get { return _isSelected; }
      set 
      {
        if (_isSelected != value)
        {
          _isSelected = value;
          OnPropertyChanged("IsSelected");
        }
      }
    }

    /// <summary>
    /// Filled by Compile with the tags the formula reads; it is empty after a failed compile and
    /// null until Compile first runs.
    /// </summary>
    [XmlIgnore]
    public HashSet<uint> UsedTags;

    /// <summary>
    /// Type starts at -1, which is not 0, so IsDicom starts false; the series grid defaults to one
    /// row and one column.
    /// </summary>
    public HangingProtocolLayout() 
    {
      Preset = new HangingProtocolPreset();
      _type = -1;
      SeriesCols = 1;
      SeriesRows = 1;
    }

    [XmlIgnore]
    public Label Element { get; set;}
    /// <summary>
    /// These are plain properties with no notification; CheckSpaces matches layouts to grid cells
    /// by them.
    /// </summary>
    public int Row { get; set; }
    public int Col { get; set; }

    public int SeriesRows { get; set; }
    public int SeriesCols { get; set; }

    public int Type
    {
      get => _type;
      set 
      { 
        if(_type != value) 
        { 
          _type = value;
          OnPropertyChanged("Type");
          // IsDicom is derived from Type, so bindings to it are notified here as well.
          OnPropertyChanged("IsDicom");
        }
      }
    }
    [XmlIgnore]
    public bool IsDicom => _type == 0;

    public string DicomModality 
    {
      get => _dicomModality;
      set
      {
        if (_dicomModality != value)
        {
          _dicomModality = value;
          OnPropertyChanged("DicomModality");
        }
      }
    }
    public MPRKind Reconstruction
    {
      get => _reconstruction;
      set
      {
        if (_reconstruction != value)    
        {
          _reconstruction = value;
          OnPropertyChanged("Reconstruction");
        }
      }
    }

    public bool IsSyncView
    {
      get => _isSyncView; 
      set
      {
        if(_isSyncView != value)
        {
          _isSyncView = value;
          OnPropertyChanged("IsSyncView");
        }
      }
    }

    /// <summary>
    /// FirstOrDefault yields null if FusionItem.List has no entry of this kind; FusionLut.None maps
    /// to the dedicated NoFusionItem instead.
    /// </summary>
    [XmlIgnore]
    public FusionItem FusionItem => _fusionLut == FusionLut.None ? FusionItem.NoFusionItem : 
      FusionItem.List.FirstOrDefault(t => t.Kind == _fusionLut);

    [XmlIgnore]
    public bool FusionParamsVisible => _fusionLut != FusionLut.None;

    public FusionLut FusionLut
    {
      get
      {
        return _fusionLut;
      }
      set
      {
        if (_fusionLut != value)
        {
          // Turning fusion on from off resets weight to 50 and max to 25 (per cent); switching between two
          // fusion kinds keeps the current values.
          if (_fusionLut == FusionLut.None)
          {
            FusionWeight = 50;
            FusionMax = 25f;
          }
          _fusionLut = value;
          OnPropertyChanged("FusionLut");
          // FusionItem and FusionParamsVisible are computed from _fusionLut, so their bindings
          // need these extra notifications.
          OnPropertyChanged("FusionItem");
          OnPropertyChanged("FusionParamsVisible");
        }
      }
    }

    /// <summary>
    /// As a byte it ranges from 0 to 255, and FusionLut resets it to 50 when fusion is first turned
    /// on.
    /// </summary>
    public byte FusionWeight
    {
      get { return _fusionWeight; }
      set 
      {
        if (_fusionWeight != value)
        {
          _fusionWeight = value;
          OnPropertyChanged("FusionWeight");
        }
      }
    }

    public float FusionMax
    {
      get
      {
        return _fusionMax / 100f;
      }
      set
      {
        // The cast truncates, then the value is clamped to 1..10000: setting 12.345 stores 1234
        // and reads back as 12.34, setting 0 or a negative value reads back as 0.01, and setting
        // 150 reads back as 100.
        short v = (short)(value * 100f);
        if(v < 1)
        {
          v = 1;
        }else if(v > 10000)
        {
          v = 10000;
        }
        // The comparison happens after clamping, so a value that truncates to the stored one
        // raises no notification.
        if(v != _fusionMax)
        {
          _fusionMax = v;
          OnPropertyChanged("FusionMax");
        }
      }
    }

    public string StudyDescription
    {
      get { return _studyDescription;  }
      set 
      {
        if (_studyDescription != value)
        {
          _studyDescription = value;
          OnPropertyChanged("StudyDescription");
        }
      }
    }
    public string SeriesDescription
    {
      get { return _seriesDescription; }
      set 
      {
        if (_seriesDescription != value)
        {
          _seriesDescription = value;
          OnPropertyChanged("SeriesDescription");
        }
      }
    }
    [XmlIgnore]
    public ExpressionRecord FormulaExpression { get; set; }

    public void Compile()
    {
      string Error;
      var expression = AppManager.Instance.ExpressionParser.CompileExpression(_formula, out Error);
      // UsedTags is replaced before the error check, so a failed compile leaves an empty set
      // rather than tags from an older formula.
      UsedTags = new HashSet<uint>();
      if (!string.IsNullOrEmpty(Error))
      {
        AppManager.LogInfo("Can't compile HangingProtocol Formula: " + _formula + Environment.NewLine + Error);
        // On failure, FormulaExpression keeps whatever it held before.
        return;
      }
      this.FormulaExpression = expression;
      // Tags are gathered into a new set, and UsedTags is replaced only after AnalizeFormula
      // finishes.
      var v = new HashSet<uint>();
      FormulaDialog.AnalizeFormula(expression, v);
      UsedTags = v;
    }

    public string Formula
    {
      get { return _formula; }
      set 
      {
        if (_formula != value)
        {
          _formula = value;
          OnPropertyChanged("Formula");
        }
      }
    }
    public string Laterality 
    { 
      get => _laterality; 
      set 
      {
        if (_laterality != value)
        {
          _laterality = value;
          OnPropertyChanged("Laterality");
        }
      }
    }
    public string ViewPosition 
    { 
      get => _viewPosition;
      set 
      {
        if (_viewPosition != value)
        {
          _viewPosition = value;
          OnPropertyChanged("ViewPosition");
        }
      }
    }
    public string ViewName
    {
      get => _viewName;
      set
      {
        if (_viewName != value)
        {
          _viewName = value;
          OnPropertyChanged("ViewName");
        }
      }
    }
    public string StageName
    {
      get => _stageName;
      set
      {
        if (_stageName != value)
        {
          _stageName = value;
          OnPropertyChanged("StageName");
        }
      }
    }
    public string ImageNumber 
    { 
      get => _num;
      set 
      {
        if (_num != value)
        {
          _num = value;
          OnPropertyChanged("ImageNumber");
        }
      }
    }
    public int StudyStep
    {
      get => _studyStep;
      set
      {
        // Negative steps are clamped to 0 before the comparison, so setting -3 when StudyStep is
        // already 0 raises nothing.
        if (value < 0)
        {
          value = 0;
        }
        if (_studyStep != value)
        {
          _studyStep = value;
          OnPropertyChanged("StudyStep");
        }
      }
    }
    public bool UseQuadrantZoom
    {
      get => _useQuadrantZoom;
      set
      {
        if (_useQuadrantZoom != value)
        {
          _useQuadrantZoom = value;
          OnPropertyChanged("UseQuadrantZoom");
        }
      }
    }
    public bool UseCine
    {
      get => _useCine;
      set
      {
        if (_useCine != value)
        {
          _useCine = value;
          OnPropertyChanged("UseCine");
        }
      }
    }
    public bool EnablePresets
    {
      get => _enablePresets;
      set
      {
        if(_enablePresets != value)
        {
          _enablePresets = value;
          OnPropertyChanged("EnablePresets");
        }
      }
    }
    public HangingProtocolPreset Preset { get; set; }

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
