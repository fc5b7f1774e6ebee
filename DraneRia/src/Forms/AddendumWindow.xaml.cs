/*
 * Shows one addendum request, its sender and its text, through an AddendumRequestModel set as the
 * DataContext, and sends the Addendum and Cancel buttons to AppManager. Init must run before the
 * buttons are used, because the handlers act on the request Init stores. Closing the window hides
 * it instead while the application is running, so the same instance can be shown again for the
 * next request. The position is saved each time it is hidden, and key chords are passed to the
 * main toolbar shortcuts.
 */
using DraneRia.DataAccess;
using DraneRia.Layout;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DraneRia.Forms
{
    /// <summary>
    /// Логика взаимодействия для AddendumWindow.xaml
    /// </summary>
    public partial class AddendumWindow : Zalvovel.Theme.Controls.ZalvovelWindow
    {
        private AddendumRequest _request;
        public AddendumWindow()
        {
            InitializeComponent();
            // The model is created once per window; Init only swaps the request it shows and
            // raises change notifications for the bound texts.
            DataContext = new AddendumRequestModel();
        }

        /// <summary>
        /// Gives -1 until Init has supplied a request, and the cancel call passes this value on.
        /// </summary>
        public int DocumentId
        {
            get
            {
                return _request == null ? -1 : _request.Id;
            }
        }

        public void Init(AddendumRequest request)
        {
            _request = request;
            (DataContext as AddendumRequestModel).Init(request);
        }

        /// <summary>
        /// Brings the last active workspace window to the front before hiding, so focus returns
        /// there rather than to whatever window lies behind.
        /// </summary>
        public void Discard()
        {
            DraneRia.Utils.Win32.SetForegroundWindow(DraneRia.Layout.AppManager.Instance.LastActiveWorkspace.Handle);
            Hide();
        }

        /// <summary>
        /// While the application is not shutting down, the close is always cancelled, so the window
        /// is only hidden and can be reused.
        /// </summary>
        private void ZalvovelWindow_Closing(object sender, CancelEventArgs e)
        {
            if (!AppManager.Instance.IsShutdowning)
            {
                // Discard is skipped once IsCancel is set, so a close that follows a confirmed
                // cancel does not refocus the workspace or hide the window from here.
                if (!(DataContext is AddendumRequestModel) || !(DataContext as AddendumRequestModel).IsCancel)
                {
                    Discard();
                }
                e.Cancel = true;
            }
        }

        private void ZalvovelWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible)
            {
                WorkareaConfigManager.SaveWindowPlacement(this, "AddendumWindow");
            }
        }

        private void AddendumClick(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.ProcessAddendum(_request);
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            // IsCancel is set before CancelAddendumRequest runs, so a Closing event raised after
            // that point takes the branch that skips Discard.
            if (MessageDialogs.Show(this, "Do you really want to cancel Addendum Request?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                (DataContext as AddendumRequestModel).IsCancel = true;
                AppManager.Instance.CancelAddendumRequest(DocumentId);
            }
        }

        private void CustomWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Passes on only chords with a modifier other than Shift alone, or any F1–F12 key. For
            // example, Ctrl+S and F5 go to the toolbar, while plain or Shift+A keys stay with the
            // focused control.
            if ((Keyboard.Modifiers != ModifierKeys.None && Keyboard.Modifiers != ModifierKeys.Shift) || (e.Key >= Key.F1 && e.Key <= Key.F12))
            {
                e.Handled = AppManager.Instance.ToolbarViewModel.ToolBarShortCut(e.Key, Keyboard.Modifiers);
            }
        }
    }

    /// <summary>
    /// Bindable view state for AddendumWindow: the display texts are derived from the stored
    /// request on each read, and IsCancel marks a confirmed cancel.
    /// </summary>
    public class AddendumRequestModel : INotifyPropertyChanged
    {
        private AddendumRequest _request;
        public void Init(AddendumRequest request)
        {
            _request = request;
            // Resets the cancel flag so a reused window does not carry the previous request's
            // cancel into the new one.
            IsCancel = false;
            OnPropertyChanged("Staff");
            OnPropertyChanged("Content");
        }

        public String Staff
        {
            get
            {
                // Empty with no request, and just "From: " when the request has no Staff, so the
                // binding never gets null.
                return _request == null ? "" : "From: " + (_request.Staff == null ? "" : _request.Staff.FullName);
            }
        }
        public String Content
        {
            get
            {
                return _request == null ? "" : _request.Content;
            }
        }

        private bool _isCancel;
        public bool IsCancel
        {
            get
            {
                return _isCancel;
            }
            set
            {
                // Raises the notification only on a real change, so setting the same value twice
                // notifies once.
                if (_isCancel != value)
                {
                    _isCancel = value;
                    OnPropertyChanged("IsCancel");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(String propertyName)
        {
            // Reads the event into a local once, so a handler removed between the null check and
            // the call cannot cause a null invocation.
            var propertyChanged = PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
