/*
 * ImageGroupingRule is a bindable settings record holding a name, a modality filter, a description
 * filter, two grouping switches and a grouping type. ImageGroupingTool keeps an ordered,
 * observable list of these rules. It picks the rule for an encounter by testing the encounter's
 * procedures against each rule's filters. It also saves the list to, and loads it from, an XML
 * file in the user configuration folder. Loading swaps in a new collection and raises a "Rules"
 * change, so consumers must bind through the property rather than hold the old instance.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using DraneRia.ViewModels;
using System.Xml.Serialization;
using System.IO;

namespace DraneRia.Layout
{
    /// <summary>
    /// XmlSerializer uses the public read/write properties, and each setter raises its change
    /// notification when values are loaded.
    /// </summary>
    [Serializable]
    public class ImageGroupingRule : INotifyPropertyChanged
    {
        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        private string _modality;
        public string Modality
        {
            get { return _modality; }
            set
            {
                if (_modality != value)
                {
                    _modality = value;
                    OnPropertyChanged("Modality");
                }
            }
        }

        private string _description;
        public string Description
        {
            get { return _description; }
            set
            {
                if (_description != value)
                {
                    _description = value;
                    OnPropertyChanged("Description");
                }
            }
        }

        private bool _isMultiDicomSeparate;
        public bool IsMultiDicomSeparate
        {
            get { return _isMultiDicomSeparate; }
            set
            {
                if (_isMultiDicomSeparate != value)
                {
                    _isMultiDicomSeparate = value;
                    OnPropertyChanged("IsMultiDicomSeparate");
                }
            }
        }

        private bool _useCardiologyGrouping;
        public bool UseCardiologyGrouping
        {
            get { return _useCardiologyGrouping; }
            set
            {
                if (_useCardiologyGrouping != value)
                {
                    _useCardiologyGrouping = value;
                    OnPropertyChanged("UseCardiologyGrouping");
                }
            }
        }

        private GroupImagesType _type;
        public GroupImagesType Type
        {
            get { return _type; }
            set
            {
                if (_type != value)
                {
                    _type = value;
                    OnPropertyChanged("Type");
                }
            }
        }

        /// <summary>
        /// Keeps subscribed handlers out of binary serialization of the rule.
        /// </summary>
        [field:NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); 
            }
        }
    }

    public class ImageGroupingTool : INotifyPropertyChanged
    {
        public ObservableCollection<ImageGroupingRule> Rules { get; private set; }
        
        /// <summary>
        /// Rules starts empty, so GetRule returns null until rules are added or loaded.
        /// </summary>
        public ImageGroupingTool()
        {
            Rules = new ObservableCollection<ImageGroupingRule>();
        }

        private ImageGroupingRule _currentRule;

        /// <summary>
        /// Returns the first rule that matches a procedure, or null when the encounter has no
        /// procedures or nothing matches. Ordering by IsLocked puts unlocked procedures (false)
        /// first. For example, with a locked procedure A and an unlocked procedure B, B is tested
        /// first, and if any rule matches B then A is never tested.
        /// </summary>
        public ImageGroupingRule GetRule(EncounterItemModel encounter)
        {
            ImageGroupingRule rule = null;
            if (encounter.Procedures != null && encounter.Procedures.Any())
            {
                foreach (EncounterProcedureModel procedure in encounter.Procedures.OrderBy(t => t.IsLocked))
                {
                    // Rules are tested in list order, so an earlier rule wins over a later one
                    // that also matches.
                    rule = Rules.FirstOrDefault(t =>
                            ToolbarViewModel.CheckFilterItem(t.Modality, procedure.Modality)
                            && ToolbarViewModel.CheckFilterItemInclude(t.Description, procedure.Service));
                    if (rule != null)
                        break;
                }
            }
            return rule;
        }

        
        private const string RuleFileName = "ImageGroupingRules.cfg";

        /// <summary>
        /// FileMode.Create overwrites any existing file. On failure the error goes to
        /// SaveSettingsError and false is returned.
        /// </summary>
        public bool SaveRules()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ObservableCollection<ImageGroupingRule>));
            // The path is built the same way as in LoadRules, so the two methods read and write
            // the same file.
            string configPath = System.IO.Path.Combine(DraneRia.Layout.WorkareaConfigManager.UserConfigPath(true), RuleFileName);
            try
            {
                using (FileStream writer = new FileStream(configPath, FileMode.Create))
                {
                    serializer.Serialize(writer, Rules);
                }
                return true; 
            }
            catch (Exception ex)
            {
                DraneRia.Layout.WorkareaConfigManager.SaveSettingsError(ex);
                return false;
            }
        }

        /// <summary>
        /// When the file is missing, Rules is left unchanged. A deserialization error is logged,
        /// and the current rules are also kept.
        /// </summary>
        public void LoadRules()
        {
            string configPath = System.IO.Path.Combine(DraneRia.Layout.WorkareaConfigManager.UserConfigPath(true), RuleFileName);
            if (File.Exists(configPath))
            {
                XmlSerializer xSerializer = new XmlSerializer(typeof(ObservableCollection<ImageGroupingRule>));
                // FileShare.ReadWrite lets the file be opened while another handle has it open for
                // writing.
                using (FileStream reader = new FileStream(configPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    try
                    {
                        // Rules is replaced with a new collection, and the change is raised so
                        // bindings move to the new rules.
                        Rules = (ObservableCollection<ImageGroupingRule>)xSerializer.Deserialize(reader);
                        OnPropertyChanged("Rules");
                    }
                    catch(Exception ex)
                    {
                        AppManager.LogError("Image Grouping Rule Xml deserialization exception",ex);
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
