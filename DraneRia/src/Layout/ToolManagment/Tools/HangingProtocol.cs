/*
 * Three serializable classes with change notification describe a hanging protocol: a protocol
 * holds spaces, each space holds a tile grid size and its layouts, and each layout holds what one
 * tile shows, such as modality, reconstruction, fusion settings and series filters. Most setters
 * raise PropertyChanged only when the value really differs. Members marked XmlIgnore are left out
 * of XML serialization: the runtime selection, the UI element, the back-reference and the derived
 * flags. After loading, CheckSpaces pads the spaces to the workspace count and restores each
 * space's link to its protocol.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using DraneRia.Forms;
using DraneRia.Images;

namespace  DraneRia.Layout.ToolManagment.Tools
{
    /// <summary>
    /// One tile's settings within a space; Row and Col place it in the space grid and SeriesRows
    /// and SeriesCols split the tile itself.
    /// </summary>
    [System.Serializable()]
    public class HangingProtocolLayout : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Runtime selection flag, normally moved by HangingProtocol.CurrentLayout, which clears it
        /// on the old layout and sets it on the new one.
        /// </summary>
        [XmlIgnore]
        public bool IsSelected
        {
            get { return this._isSelected; }
            set 
            {
                if (this._isSelected != value)
                {
                    this._isSelected = value;
                    this.OnPropertyChanged("IsSelected");
                }
            }
        }
        /// <summary>
        /// Type starts at -1, so IsDicom is false until a type is chosen; the series grid starts at
        /// 1 by 1 and Preset is never null after construction.
        /// </summary>
        public HangingProtocolLayout()
        {
            this.Preset = new HangingProtocolPreset();
            this._type = -1;
            this.SeriesCols = 1;
            this.SeriesRows = 1;
        }

        [XmlIgnore]
        public System.Windows.Controls.Label Element { get; set; }

        public int Row { get; set; }

        public int Col { get; set; }

        public int SeriesRows { get; set; }


        public int SeriesCols { get; set; }

        private int _type;

        /// <summary>
        /// IsDicom is derived from this value, so its change is raised as well for bindings that
        /// read it.
        /// </summary>
        public int Type
        {
            get { return this._type; }
            set
            {
                if (this._type != value)
                {
                    this._type = value;
                    this.OnPropertyChanged("Type");
                    this.OnPropertyChanged("IsDicom");
                }
            }
        }

        private string _dicomModality;

        /// <summary>
        /// True only for Type 0; not stored, so it follows Type after deserialization.
        /// </summary>
        [XmlIgnore]
        public bool IsDicom { get { return this._type == 0; } }

        public string DicomModality
        {
            get { return this._dicomModality; }
            set
            {
                if (this._dicomModality != value)
                {
                    this._dicomModality = value;
                    this.OnPropertyChanged("DicomModality");
                }
            }
        }

        private MPRKind _reconstruction;
        public MPRKind Reconstruction
        {
            get { return this._reconstruction; }
            set
            {
                if (this._reconstruction != value)
                {
                    this._reconstruction = value;
                    this.OnPropertyChanged("Reconstruction");
                }
        }
    }

        private bool _isSyncView;

        public bool IsSyncView
        {
            get { return this._isSyncView; }
            set 
            {
                if (this._isSyncView != value)
                {
                    this._isSyncView = value;
                    this.OnPropertyChanged("IsSyncView");
                }
            }
        }

        /// <summary>
        /// When fusion is Off this returns the shared NoFusionItem; otherwise it returns the first
        /// entry of FusionItem.List with the same kind, or null if none matches.
        /// </summary>
        [XmlIgnore]
        public FusionItem FusionItem
        {
            get
            {
                return (this._fusionLut != FusionLut.Off)
                    ? FusionItem.List.FirstOrDefault(t => t.Kind == this._fusionLut)
                    : FusionItem.NoFusionItem;
            }
        }

        private FusionLut _fusionLut;

        [XmlIgnore]
        public bool FusionParamsVisible { get { return this._fusionLut != FusionLut.Off; }}

        public FusionLut FusionLut
        {
            get { return this._fusionLut; }
            set
            {
                if (this._fusionLut != value)
                {
                    // Leaving Off resets weight to 50 and FusionMax to 25 (stored as 2500), so a
                    // newly enabled fusion starts from defaults rather than stale values;
                    // switching between two non-Off kinds keeps the current values.
                    if (this._fusionLut == FusionLut.Off)
                    {
                        this.FusionWeight = 50;
                        this.FusionMax = 25f;

                    }
                    this._fusionLut = value;
                    this.OnPropertyChanged("FusionLut");
                    // FusionItem and FusionParamsVisible are computed from _fusionLut, so they are
                    // raised too.
                    this.OnPropertyChanged("FusionItem");
                    this.OnPropertyChanged("FusionParamsVisible");
                }
            }
        }

        /// <summary>
        /// A byte, so the weight is limited to 0 to 255 by the type alone.
        /// </summary>
        private byte _fusionWeight;

        public byte FusionWeight
        {
            get { return this._fusionWeight; }
            set
            {
                if (this._fusionWeight != value)
                {
                    this._fusionWeight = value;
                    this.OnPropertyChanged("FusionWeight");
                }
            }
        }

        /// <summary>
        /// Stores FusionMax in hundredths: 25f is kept as 2500 and read back as 25.
        /// </summary>
        private short _fusionMax;
        /// <summary>
        /// Values keep two decimals and are held between 0.01 and 100; the field starts at 0, so
        /// this reads 0 until it is set or fusion is turned on.
        /// </summary>
        public float FusionMax
        {
            get { return this._fusionMax/100f; }
            set
            {
                // The product is truncated, then clamped: 0.004 gives 0 and becomes 1 (read as
                // 0.01), 150 gives 15000 and becomes 10000 (read as 100).
                var nv = (short)(value * 100);
                if (nv < 1) nv = 1;
                else if (nv > 10000) nv = 10000;

                // The comparison uses the stored hundredths, so two inputs that truncate to the
                // same value raise no change.
                if (this._fusionMax != nv)
                {
                    this._fusionMax = nv;
                    this.OnPropertyChanged("FusionMax");
                }
            }
        }

        private string _seriesDescription;

        public string SeriesDescription
        {
            get { return this._seriesDescription; }
            set
            {
                if (this._seriesDescription != value)
                {
                    this._seriesDescription = value;
                    this.OnPropertyChanged("SeriesDescription");
                }
            }
        }

        private string _laterality;

        public string Laterality
        {
            get { return this._laterality; }
            set
            {
                if (this._laterality != value)
                {
                    this._laterality = value;
                    this.OnPropertyChanged("Laterality");
                }
            }
        }

        private string _viewPosition;

        public string ViewPosition
        {
            get { return this._viewPosition; }
            set
            {
                if (this._viewPosition != value)
                {
                    this._viewPosition = value;
                    this.OnPropertyChanged("ViewPosition");
        }
            }
        }

        private string _num;

        public string ImageNumber
        {
            get { return this._num; }
            set
            {
                if (this._num != value)
                {
                    this._num = value;
                    this.OnPropertyChanged("ImageNumber");
                }
            }
        }

        private int _studyStep;

        public int StudyStep
        {
            get { return this._studyStep; }
            set
            {
                // Negative steps are stored as 0, so -3 becomes 0 and raises no change if the
                // value is already 0.
                if (value < 0) value = 0;
                if (this._studyStep != value)
                {
                    this._studyStep = value;
                    this.OnPropertyChanged("StudyStep");
                }
            }
        }

        /// <summary>
        /// Backing field for EnablePresets.
        /// </summary>
        private bool _enablePresets;

        public bool UseQuadrantZoom
        {
            get { return this._useQuadrantZoom; }
            set
            {
                if (this._useQuadrantZoom != value)
                {
                    this._useQuadrantZoom = value;
                    this.OnPropertyChanged("UseQuadrantZoom");
                }
            }
        }

        /// <summary>
        /// Backing field for UseQuadrantZoom.
        /// </summary>
        private bool _useQuadrantZoom;

        public bool UseCine
        {
            get { return this._useCine; }
            set
            {
                if (this._useCine != value)
                {
                    this._useCine = value;
                    this.OnPropertyChanged("UseCine");
                }
            }
        }

        /// <summary>
        /// Backing fields for UseCine and IsSelected.
        /// </summary>
        private bool _useCine;
        private bool _isSelected;

        public bool EnablePresets
        {
            get { return this._enablePresets; }
            set
            {
                if (this._enablePresets != value)
                {
                    this._enablePresets = value;
                    this.OnPropertyChanged("EnablePresets");
                }
            }
        }

        /// <summary>
        /// Plain property with no change notification; replacing the preset does not notify
        /// bindings.
        /// </summary>
        public HangingProtocolPreset Preset { get; set; }
        /// <summary>
        /// The event's backing field is excluded from binary serialization, so subscribers are not
        /// serialized with the layout.
        /// </summary>
        [field: System.NonSerialized]
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the handler to a local means an unsubscribe between the null check and the
            // call cannot leave a null to invoke.
            System.ComponentModel.PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// One workspace's part of a protocol: its tile grid size and the layouts placed in it.
    /// </summary>
    [System.Serializable()]
    public class HangingProtocolSpace : System.ComponentModel.INotifyPropertyChanged
    {
        private int _rows;

        public int Rows
        {
            get { return this._rows; }
            set
            {
                if (this._rows != value)
                {
                    this._rows = value;
                    this.OnPropertyChanged("Rows");
                }
            }
        }
        private int _cols;

        public int Cols
        {
            get { return this._cols; }
            set
            {
                if (this._cols != value)
                {
                    this._cols = value;
                    this.OnPropertyChanged("Cols");
                }
            }
        }

        /// <summary>
        /// Starts as an empty collection, so Layouts is not null unless it is set to null.
        /// </summary>
        private ObservableCollection<HangingProtocolLayout> _layouts = new ObservableCollection<HangingProtocolLayout>();

        public ObservableCollection<HangingProtocolLayout> Layouts
        {
            get { return this._layouts; }
            set
            {
                if (this._layouts != value)
                {
                    this._layouts = value;
                    this.OnPropertyChanged("Layouts");
                }
            }
        }

        /// <summary>
        /// Back-reference to the owning protocol, skipped by XML serialization and set again by
        /// HangingProtocol.CheckSpaces.
        /// </summary>
        [XmlIgnore]
        public HangingProtocol Protocol;
        [field: System.NonSerialized]
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Named protocol holding one space per workspace plus the layout being edited.
    /// </summary>
    [System.Serializable()]
    public class HangingProtocol : System.ComponentModel.INotifyPropertyChanged
    {
        private string _name;

        public string Name
        {
            get { return this._name; }
            set
            {
                if (this._name != value)
                {
                    this._name = value;
                    this.OnPropertyChanged("Name");
                }
            }
        }

        private string _modality;

        public string Modality
        {
            get { return this._modality; }
            set
            {
                if (this._modality != value)
                {
                    this._modality = value;
                    this.OnPropertyChanged("Modality");
                }
            }
        }

        private string _description;

        public string Description
        {
            get { return this._description; }
            set
            {
                if (this._description != value)
                {
                    this._description = value;
                    this.OnPropertyChanged("Description");
                }
            }
        }

        private int _historyParam = 2;

        public int HistoryParam
        {
            get { return this._historyParam; }
            set
            {
                if (this._historyParam != value)
                {
                    this._historyParam = value;
                    this.OnPropertyChanged("HistoryParam");
                }
            }
        }

        /// <summary>
        /// Adds the space without setting its Protocol; CheckSpaces sets that link.
        /// </summary>
        public void AddSpace(HangingProtocolSpace space)
        {
            this._spaces.Add(space);
        }

        /// <summary>
        /// Only adds spaces and never removes any, so spaces beyond the workspace count are kept.
        /// </summary>
        public void CheckSpaces()
        {
            var workSpasces = AppManager.Instance.Workspaces;
            var wcount = workSpasces.Count;

            if (this._spaces.Count < wcount)
            {
                while (this._spaces.Count < wcount)
                {
                    // The current count is the index of the space being added, so each new space
                    // copies the grid of the matching workspace: with 3 workspaces and 1 space,
                    // spaces 1 and 2 take the rows and columns of workspaces 1 and 2.
                    this._spaces.Add(new HangingProtocolSpace { Rows = workSpasces[this._spaces.Count].TileScreen.Rows, Cols = workSpasces[this._spaces.Count].TileScreen.Cols});
                }
            }

            // Runs on every space, including ones that were loaded, because the XML-ignored
            // back-reference is empty after deserialization.
            foreach (var s in this._spaces)
            {
                s.Protocol = this;
            }
            // Raised even though the list instance stays the same, so bindings re-read the padded
            // list.
            this.OnPropertyChanged("Spaces");
        }

        private List<HangingProtocolSpace> _spaces = new List<HangingProtocolSpace>();

        /// <summary>
        /// The setter replaces the list with no notification and no back-reference update; call
        /// CheckSpaces afterward.
        /// </summary>
        public List<HangingProtocolSpace> Spaces
        {
            get { return this._spaces; }
            set { this._spaces = value; }
        }
        /// <summary>
        /// Returns a new array of the first ScreenCount spaces on each read; if there are fewer
        /// spaces than that, it returns all of them.
        /// </summary>
        [XmlIgnore]
        public HangingProtocolSpace[] WorkSpaces => this._spaces.Take(AppManager.Instance.ScreenCount).ToArray();

        private HangingProtocolLayout _currentLayout;

        [XmlIgnore]
        public HangingProtocolLayout CurrentLayout
        {
            get { return this._currentLayout; }
            set
            {
                if (this._currentLayout != value)
                {
                    if (this._currentLayout != null)
                    {
                        this._currentLayout.IsSelected = false;
                    }
                    this._currentLayout = value;
                    if (this._currentLayout != null)
                    {
                        this._currentLayout.IsSelected = true;
                    }
                    this.OnPropertyChanged("CurrentLayout");
                }
            }
        }
        [field: System.NonSerialized]
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
