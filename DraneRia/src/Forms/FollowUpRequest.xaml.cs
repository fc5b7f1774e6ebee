/*
 * Window that hosts an embedded browser page for creating a follow-up request for the selected
 * procedure of the current encounter. Init hides the page, shows progress and opens the page URL;
 * LoadComplete reveals the page and marks it initialized. Save asks the page script to save, and
 * GetResult handles the page's answer: it either warns that no services were chosen or hides the
 * window and confirms. Outside shutdown, closing only hides the window, so one instance and its
 * browser serve repeated Init calls.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using PluginInterface;
using DraneRia.Layout;
using DraneRia.Utils;
using DraneRia.ViewModels;

namespace DraneRia.Forms
{
    public partial class FollowUpRequest : IBrowserForm, INotifyPropertyChanged
    {
        /// <summary>
        /// Taken from the current encounter by Init; Discard resets it to -1.
        /// </summary>
        public int EncounterId;
        public BrowserWrapper BrowserWrapper;

        private bool _isFollowUpInit;
        public bool IsFollowUpInit { get { return _isFollowUpInit; } set { if (_isFollowUpInit != value) { _isFollowUpInit = value; OnPropertyChanged("IsFollowUpInit"); } } }

        private bool _isSaving;
        /// <summary>
        /// Set by Save to block repeated saves; cleared by Init and GetResult.
        /// </summary>
        public bool IsSaving { get { return _isSaving; } set { if (_isSaving != value) { _isSaving = value; OnPropertyChanged("Saving"); } } }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        private void PageError(string text, Exception e)
        {
            IsFollowUpInit = false;
            // For a WebException that carries a response, the HTTP status is appended and the
            // response disposed. For example, "Save error!" becomes "Save error! (NotFound)!".
            if (e != null && e is WebException && ((e as WebException).Response != null))
                using (var resp = (e as WebException).Response)
                {
                    text += " (" + ((HttpWebResponse)resp).StatusCode + ")!";
                }

            // The status label is updated through the application dispatcher. Without an
            // Application nothing is shown, but the error is still logged.
            if (Application.Current != null)
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    labelStatus.Content = text;
                    labelStatus.Visibility = Visibility.Visible;
                }));

            Layout.AppManager.LogError(text, e);
        }

        public FollowUpRequest()
        {
            InitializeComponent();
            // Passes the window itself twice, with BrowserLayout as the host, to the browser
            // factory.
            BrowserWrapper = Layout.AppManager.Instance.CreateBrowser(this, BrowserLayout, this);
        }

        public void LoadComplete()
        {
            SetZoomText();
            ZoomPanel.Visibility = Visibility.Visible;
            WebPage.Visibility = Visibility.Visible;
            progressPreview.IsActive = false;
            IsFollowUpInit = true;
            BrowserWrapper.Focus();
        }

        public IntPtr GetHandle()
        {
            return Handle;
        }

        private void ZalvovelWindow_Closing(object sender, CancelEventArgs e)
        {
            // Outside shutdown the close is cancelled and the window hidden, which keeps the
            // instance and its browser for reuse.
            if (!Layout.AppManager.Instance.IsShutdowning)
            {
                Discard();
                e.Cancel = true;
            }
        }

        private void ZalvovelWindow_Activated(object sender, EventArgs e)
        {
            BrowserWrapper.Focus();
        }

        public void Discard()
        {
            EncounterId = -1;
            // Hands the foreground back to the last active workspace before hiding.
            Utils.Win32.SetForegroundWindow(Layout.AppManager.Instance.LastActiveWorkspace.Handle);
            Hide();
        }

        private void Discard_OnClick(object sender, RoutedEventArgs e)
        {
            Discard();
        }

        private void Save_OnClick(object sender, RoutedEventArgs e)
        {
            Save();
        }

        public void Init()
        {
            IsSaving = false;
            WebPage.Visibility = Visibility.Hidden;
            progressPreview.IsActive = true;

            // Uses the first selected procedure. If none is selected, Init returns with the
            // progress spinning and the page hidden.
            var procedure = Layout.AppManager.Instance.MainViewerModel.Current.Encounter.Procedures.FirstOrDefault(pr => pr.IsSelected);
            if (procedure == null)
                return;

            labelStatus.Visibility = Visibility.Hidden;
            EncounterId = Layout.AppManager.Instance.MainViewerModel.Current.EncounterId;
            // Procedure Id 5 and encounter 12 give "/Reception/AddRadFollowUpRequest?pId=5&id=12"
            // appended to the user's WebUrl.
            BrowserWrapper.OpenPage(((Application.Current as App).User.WebUrl) + "/Reception/AddRadFollowUpRequest?pId=" + procedure.Data.Id + "&id=" + EncounterId); ;
        }

        private void HideProgress()
        {
            progressPreview.IsActive = false;
            WebPage.Visibility = Visibility.Visible;
        }

        private void Save()
        {
            if (IsSaving)
                return;
            IsSaving = true;

            WebPage.Visibility = Visibility.Hidden;
            progressPreview.IsActive = true;
            try
            {
                // Calls the page script function Save. The page stays hidden behind the progress
                // until GetResult runs, or until an error is reported here.
                BrowserWrapper.InvokeVoid("Save");
            }
            catch (Exception e)
            {
                PageError("Save error!", e);
            }
        }

        public void GetResult(string result)
        {
            // Lowercasing makes the match case-insensitive. Any result other than the two
            // recognised ones only hides the progress and clears IsSaving.
            result = result.ToLower();
            HideProgress();
            IsSaving = false;
            if (result == "errornoservices")
                MessageDialogs.Show(this, "Please select at least one service.", "Error", MessageBoxButton.OK, MessageBoxImage.Error, null);
            else if (result == "true")
            {
                Discard();
                MessageDialogs.Show(Layout.AppManager.Instance.LastActiveWorkspace, "You have successfully created Follow-up Request.", "Information", MessageBoxButton.OK, MessageBoxImage.Information, null);
            }
        }

        private void ZalvovelWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Placement is saved each time the window becomes hidden, including through Discard.
            if (!IsVisible)
                WorkareaConfigManager.SaveWindowPlacement(this, "FollowUpRequest");
        }

        private void ZoomInClick(object sender, RoutedEventArgs e)
        {
            BrowserWrapper.ZoomIn();
            SetZoomText();
        }

        private void ZoomOutClick(object sender, RoutedEventArgs e)
        {
            BrowserWrapper.ZoomOut();
            SetZoomText();
        }

        private void SetZoomText()
        {
            // A ZoomPercent of 125 shows as "125%".
            PageZoom.Text = BrowserWrapper.ZoomPercent + "%";
        }
    }
}
