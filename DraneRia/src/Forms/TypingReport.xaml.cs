using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using DraneRia.DataAccess;
using DraneRia.Layout;
using DraneRia.ViewModels;
using PluginInterface;

namespace DraneRia.Forms
{
    /// <summary>
    /// The report editor: the report page of the web application in a browser, for the current
    /// encounter's selected procedures. The page asks the window through its scripting object
    /// (state, tool, getDocument); the window calls the page's functions (SetProcedures,
    /// GetDocument, HasText, SetMeasurement, FocusEditor, InsertText, MoveField). While typing, the
    /// report is backed up every few seconds to "{client}_E_{encounter}_report.tvd" under the audio
    /// store, so it can be restored (Load) after the program ended without saving it. Closing only
    /// hides the window.
    /// </summary>
    public partial class TypingReport : IBrowserForm, INotifyPropertyChanged
    {
        /// <summary>
        /// A report as backed up: where it belongs and what the page held.
        /// </summary>
        public class BackupDocument
        {
            public int EncounterId { get; set; }
            public long DocumentId { get; set; }
            public DocumentOpenKind Kind { get; set; }
            public bool IsWorksheet { get; set; }
            public string TextData { get; set; }
            public string DrawData { get; set; }
        }

        private const int BackupInterval = 10000;

        public BrowserWrapper BrowserWrapper;

        private BackupDocument _restored;
        private ToolElement _previousTool;
        private Thread _backupThread;
        private bool _isTypingInit;
        private bool _isSaving;

        public TypingReport()
        {
            EncounterId = -1;
            InitializeComponent();
            // Created once and reused by every Init, because closing only hides the window.
            BrowserWrapper = AppManager.Instance.CreateBrowser(this, BrowserLayout, this);
        }

        public int EncounterId { get; private set; }

        public long DocumentId { get; private set; }

        public DocumentOpenKind Kind { get; private set; }

        public bool IsWorksheet { get; private set; }

        public bool IsAddendum
        {
            get { return Kind == DocumentOpenKind.AddendumNew; }
        }

        /// <summary>
        /// True once the page reported its editor ready ("select").
        /// </summary>
        public bool IsTypingInit
        {
            get { return _isTypingInit; }
            set { if (_isTypingInit != value) { _isTypingInit = value; OnPropertyChanged("IsTypingInit"); } }
        }

        public bool IsSaving
        {
            get { return _isSaving; }
            set { if (_isSaving != value) { _isSaving = value; OnPropertyChanged("IsSaving"); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        private static string BackupPath(int encounterId)
        {
            return Path.Combine(AppManager.Instance.AudioViewModel.Recorder.StorePath, ((App)Application.Current).User.ClientId + "_E_" + encounterId + "_report.tvd");
        }

        /// <summary>
        /// Opens the report page for documentId (0: a new report) of the current encounter. A
        /// restored backup is handed to the page when it asks for it (getDocument).
        /// </summary>
        public void Init(long documentId, DocumentOpenKind kind, BackupDocument restored, bool isWorksheet)
        {
            var current = AppManager.Instance.MainViewerModel.Current;
            if (current == null)
                return;
            EncounterId = current.EncounterId;
            DocumentId = documentId;
            Kind = kind;
            IsWorksheet = isWorksheet;
            _restored = restored;
            IsTypingInit = false;
            IsSaving = false;
            UpdateCurrent();
            Title = (isWorksheet ? "Worksheet" : IsAddendum ? "Addendum" : "Report") + " - " + current.PatientName;
            SignButton.Visibility = isWorksheet ? Visibility.Collapsed : Visibility.Visible;

            ListPanel.Visibility = Visibility.Collapsed;
            ListButtons.Visibility = Visibility.Collapsed;
            TypingButtons.Visibility = Visibility.Visible;
            WebPage.Visibility = Visibility.Hidden;
            labelStatus.Visibility = Visibility.Hidden;
            progressPreview.IsActive = true;
            try
            {
                BrowserWrapper.OpenPage(((App)Application.Current).User.WebUrl + "/Reception/RadiologyReport?id=" + EncounterId + "&docId=" + documentId
                    + "&kind=" + kind + "&isWorksheet=" + isWorksheet.ToString().ToLowerInvariant());
            }
            catch (Exception e)
            {
                PageError("Report page error!", e);
            }
            StartBackup();
        }

        /// <summary>
        /// Restores a backed-up report of the current encounter and opens it. False when the file
        /// cannot be read or belongs to another encounter.
        /// </summary>
        public bool Load(string reportFile)
        {
            BackupDocument document;
            try
            {
                document = Newtonsoft.Json.JsonConvert.DeserializeObject<BackupDocument>(File.ReadAllText(reportFile));
            }
            catch (Exception e)
            {
                AppManager.LogError("Restore report", e);
                return false;
            }
            var current = AppManager.Instance.MainViewerModel.Current;
            if (document == null || current == null || document.EncounterId != current.EncounterId)
                return false;
            Init(document.DocumentId, document.Kind, document, document.IsWorksheet);
            return true;
        }

        public BackupDocument GetRestored()
        {
            return _restored;
        }

        public void LoadComplete()
        {
            PageZoom.Text = BrowserWrapper.ZoomPercent + "%";
            ZoomPanel.Visibility = Visibility.Visible;
            WebPage.Visibility = Visibility.Visible;
            progressPreview.IsActive = false;
            BrowserWrapper.Focus(true);
        }

        public IntPtr GetHandle()
        {
            return Handle;
        }

        /// <summary>
        /// A page operation. "init": the page wants the procedures, and the answer tells it to fill
        /// the report in on its own (Auto fill); "select": the editor is ready for typing. Any other
        /// operation leaves the editor not ready.
        /// </summary>
        public bool SetState(string operation)
        {
            IsTypingInit = operation == "select";
            if (operation == "init")
            {
                SetProcedures();
                return AutoFill.IsChecked == true;
            }
            return false;
        }

        /// <summary>
        /// The page switches the viewer's tool: "Pan" selects PanTool. An empty name gives back the
        /// tool that was selected before the page's first switch.
        /// </summary>
        public void SetTool(string tool)
        {
            if (string.IsNullOrEmpty(tool))
            {
                if (_previousTool != null)
                {
                    _previousTool.Selected = true;
                    _previousTool = null;
                }
                return;
            }
            tool += "Tool";
            foreach (var item in AppManager.Instance.ToolManager.Elements)
            {
                if (string.Equals(item.Name, tool, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (_previousTool == null)
                        _previousTool = AppManager.Instance.ToolManager.Elements.FirstOrDefault(t => t.Selected && t.MouseButton == item.MouseButton);
                    item.SetState(true);
                    return;
                }
            }
        }

        /// <summary>
        /// The user chose a tool: nothing is given back to the page's switch.
        /// </summary>
        public void SetActiveTool()
        {
            _previousTool = null;
        }

        /// <summary>
        /// A measurement of a viewer tool goes into the report being typed.
        /// </summary>
        public void MeasurementHandler(int measureId, int index, double value, string measure)
        {
            if (IsVisible && IsTypingInit)
                BrowserWrapper.InvokeVoid("SetMeasurement", new object[] { measureId, index, value, measure });
        }

        public void SetProcedures()
        {
            var current = AppManager.Instance.MainViewerModel.Current;
            if (current == null)
                return;
            BrowserWrapper.InvokeVoid("SetProcedures", new object[] { string.Join(",", current.Encounter.Procedures.Where(t => t.IsSelected).Select(t => t.Data.Id)) });
        }

        /// <summary>
        /// The report as the page gives it (state: what to include and check); null when the page
        /// holds nothing, Canceled when the user stopped at one of the page's checks.
        /// </summary>
        public DocumentData GetDocumentData(DocumentDataState state)
        {
            var document = BrowserWrapper.InvokeFunction<DocumentData>("GetDocument", new object[] { (int)state });
            if (document != null && !document.Canceled)
            {
                if (DocumentId > 0)
                    document.DocumentId = (int)DocumentId;
                document.IsAddendum = IsAddendum;
            }
            return document;
        }

        /// <summary>
        /// True when the page holds typed text that a save would keep.
        /// </summary>
        public bool CanSaveReport()
        {
            return IsTypingInit && BrowserWrapper.InvokeFunction<bool>("HasText");
        }

        /// <summary>
        /// False (with a message) while a save is still running.
        /// </summary>
        public bool CheckSaving(Window owner)
        {
            if (!IsSaving)
                return true;
            MessageDialogs.Show(owner, "The report is being saved. Please wait.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// True when nothing unsaved would be lost, or the user agrees to discard it.
        /// </summary>
        public bool CheckSaved(Window owner)
        {
            if (!IsVisible || !CanSaveReport())
                return true;
            return MessageDialogs.Show(owner, "The report is not saved.\nDo you want to discard it?", "Alert", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Drops the report and its backup. hide: the window hides; otherwise it shows the list of
        /// the encounter's reports.
        /// </summary>
        public void Discard(bool hide)
        {
            StopBackup();
            if (EncounterId > 0)
            {
                try
                {
                    File.Delete(BackupPath(EncounterId));
                }
                catch (Exception e)
                {
                    AppManager.LogError("Report backup delete", e);
                }
            }
            _restored = null;
            IsTypingInit = false;
            IsSaving = false;
            DocumentId = 0;
            BrowserWrapper.Stop();
            if (hide)
            {
                EncounterId = -1;
                if (IsVisible)
                {
                    Utils.Win32.SetForegroundWindow(AppManager.Instance.LastActiveWorkspace.Handle);
                    Hide();
                }
            }
            else
            {
                SwitchToList();
                UpdateCurrent();
            }
        }

        /// <summary>
        /// Shows the encounter's reports to edit one or start a new one.
        /// </summary>
        public void SwitchToList()
        {
            StopBackup();
            IsTypingInit = false;
            WebPage.Visibility = Visibility.Hidden;
            ZoomPanel.Visibility = Visibility.Collapsed;
            progressPreview.IsActive = false;
            TypingButtons.Visibility = Visibility.Collapsed;
            ListPanel.Visibility = Visibility.Visible;
            ListButtons.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows the current encounter's procedures and reports.
        /// </summary>
        public void UpdateCurrent()
        {
            var current = AppManager.Instance.MainViewerModel.Current;
            ProceduresList.ItemsSource = current != null ? current.Encounter.Procedures : null;
            DocumentsList.ItemsSource = current != null && current.Encounter.Documents != null ? current.Encounter.Documents.Where(t => t.IsDocument && !t.IsLocked).ToList() : null;
        }

        public void AbortThreads()
        {
            var thread = _backupThread;
            _backupThread = null;
            if (thread != null)
                thread.Abort();
        }

        /// <summary>
        /// Saves the report with the encounter's finish (signing completes it).
        /// </summary>
        public void SaveReport(Layout.FinishState state)
        {
            if (!CheckSaving(this))
                return;
            AppManager.Instance.FinishCurrentEncounter(state, true, null, null);
        }

        /// <summary>
        /// Saves the report as a draft (a worksheet as saved) without finishing the encounter.
        /// </summary>
        private void SaveDraft()
        {
            if (IsSaving)
                return;
            var current = AppManager.Instance.MainViewerModel.Current;
            var document = GetDocumentData(DocumentDataState.Typing);
            if (current == null || document == null || document.Canceled)
                return;
            int encounterId = EncounterId;
            int[] procedureIds = current.Encounter.Procedures.Where(t => t.IsSelected).Select(t => t.Data.Id).ToArray();
            IsSaving = true;
            bool isWorksheet = IsWorksheet;
            StudyProviderAsync.Run(() => StudyProviderAsync.DataAccess.SaveDocument(encounterId, procedureIds, document, isWorksheet, true), (id, error) =>
            {
                IsSaving = false;
                if (error != null)
                {
                    MessageDialogs.Show(this, "Operation Error:\n" + error, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                if (EncounterId == encounterId)
                {
                    DocumentId = id;
                    Kind = DocumentOpenKind.Edit;
                    Discard(true);
                }
            });
        }

        private void StartBackup()
        {
            StopBackup();
            _backupThread = new Thread(BackupLoop) { IsBackground = true, Name = "ReportBackup" };
            _backupThread.Start();
        }

        private void StopBackup()
        {
            AbortThreads();
        }

        private void BackupLoop()
        {
            try
            {
                while (true)
                {
                    Thread.Sleep(BackupInterval);
                    Dispatcher.Invoke(SaveBackup);
                }
            }
            catch (ThreadAbortException)
            {
            }
        }

        /// <summary>
        /// Writes what the page holds now, with where it belongs, to the backup file.
        /// </summary>
        private void SaveBackup()
        {
            if (!IsTypingInit || EncounterId <= 0 || IsSaving)
                return;
            try
            {
                var document = BrowserWrapper.InvokeFunction<DocumentData>("GetDocument", new object[] { (int)DocumentDataState.None });
                if (document == null)
                    return;
                var backup = new BackupDocument { EncounterId = EncounterId, DocumentId = DocumentId, Kind = Kind, IsWorksheet = IsWorksheet, TextData = document.TextData, DrawData = document.DrawData };
                string path = BackupPath(EncounterId);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(backup));
            }
            catch (Exception e)
            {
                AppManager.LogError("Report backup", e);
            }
        }

        private void PageError(string text, Exception e)
        {
            IsTypingInit = false;
            if (e is WebException && (e as WebException).Response != null)
                using (var resp = (e as WebException).Response)
                {
                    text += " (" + ((HttpWebResponse)resp).StatusCode + ")!";
                }
            progressPreview.IsActive = false;
            labelStatus.Content = text;
            labelStatus.Visibility = Visibility.Visible;
            AppManager.LogError(text, e);
        }

        private void ZalvovelWindow_Closing(object sender, CancelEventArgs e)
        {
            if (!AppManager.Instance.IsShutdowning)
            {
                e.Cancel = true;
                if (CheckSaving(this) && CheckSaved(this))
                    Discard(true);
            }
        }

        private void ZalvovelWindow_Activated(object sender, EventArgs e)
        {
            if (IsTypingInit)
                BrowserWrapper.Focus();
        }

        private void ZalvovelWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible)
                WorkareaConfigManager.SaveWindowPlacement(this, "TypingWindow");
        }

        private void ProcedureClick(object sender, RoutedEventArgs e)
        {
            if (IsTypingInit)
                SetProcedures();
        }

        private void DocumentDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            EditClick(sender, e);
        }

        private void NewClick(object sender, RoutedEventArgs e)
        {
            Init(0, DocumentOpenKind.New, null, false);
        }

        private void EditClick(object sender, RoutedEventArgs e)
        {
            var document = DocumentsList.SelectedItem as ImageSeriesModel;
            if (document != null)
                Init(document.DocumentId, DocumentOpenKind.Edit, null, false);
        }

        private void DiscardClick(object sender, RoutedEventArgs e)
        {
            if (CheckSaving(this) && CheckSaved(this))
                Discard(true);
        }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            SaveDraft();
        }

        private void SignClick(object sender, RoutedEventArgs e)
        {
            SaveReport(Layout.FinishState.Complete);
        }

        private void ZoomInClick(object sender, RoutedEventArgs e)
        {
            BrowserWrapper.ZoomIn();
            PageZoom.Text = BrowserWrapper.ZoomPercent + "%";
        }

        private void ZoomOutClick(object sender, RoutedEventArgs e)
        {
            BrowserWrapper.ZoomOut();
            PageZoom.Text = BrowserWrapper.ZoomPercent + "%";
        }
    }
}
