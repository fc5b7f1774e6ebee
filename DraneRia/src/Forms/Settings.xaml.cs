/*
 * Code-behind for the settings dialog. It fills the screen-limit choices, binds the tool, shortcut
 * and fusion lists to shared application state, and saves or loads settings through
 * WorkareaConfigManager, either as defaults or to and from a folder the user picks. Editing a
 * shortcut has two steps. First, double-clicking a row shows the assign panel and subscribes the
 * key handler, while key presses and SpeechMike events are captured into the _edited fields and
 * checked for clashes. Then Assign writes them, clears any clash on another operation, hides the
 * editor and saves the shortcut config.
 */
using Newtonsoft.Json;
using NLog;
using PIA.SpMikeCtrl;
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraneRia.Images;
using DraneRia.Layout;

namespace DraneRia.Forms
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings
    {
        /// <summary>
        /// Labels for ScreenLimit: index 0 is Unlimited and index n stands for n screens.
        /// </summary>
        private List<String> _screenArray;
        /// <summary>
        /// Shortcut row open in the assign panel. ShortcutDoubleClick sets it, and the assign
        /// handlers and clash checks read it.
        /// </summary>
        private ShortCutItem _editedItem;
        /// <summary>
        /// Last captured key; the editor starts it at Key.None, so Assign with no key press assigns
        /// no keyboard shortcut.
        /// </summary>
        private Key _editedKey;
        private ModifierKeys _editedModifirs;
        /// <summary>
        /// Last captured SpeechMike event; 0 stands for none and is the editor's starting value.
        /// </summary>
        private spmControlDeviceEvent _editedSMEvent;

        public Settings()
        {
            InitializeComponent();

            _screenArray = new List<String>();
            _screenArray.Add("Unlimited");
            // One entry per attached screen. With three screens the list reads Unlimited, 1
            // screen, 2 screens, 3 screens, since only i > 0 adds the plural s.
            for (var i = 0; i < System.Windows.Forms.Screen.AllScreens.Length; i++)
            {
                _screenArray.Add((i + 1) + " screen" + (i > 0 ? "s" : ""));
            }
            ScreenLimit.ItemsSource = _screenArray;

            DataContext = AppManager.Instance.ToolbarViewModel;
            ToolsListView.ItemsSource = AppManager.Instance.ToolManager.Elements;
            ShortcutsListView.ItemsSource = AppManager.Instance.ShortCutConfig.Operations;

            // Shows the fusion entry whose Kind matches the saved default LUT; with no match the
            // DataContext becomes null.
            FusionColor.DataContext = FusionItem.List.FirstOrDefault(t => t.Kind == AppManager.Instance.ToolbarViewModel.DefaultFusionLut);
            PETContextMenu.ItemsSource = FusionItem.List;
        }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and returns true to the ShowDialog caller.
            DialogResult = true;
        }

        private void SaveSettingsClick(object sender, RoutedEventArgs e)
        {
            MessageBoxResult dialogResult = MessageDialogs.Show(this, "Current settings will be saved and used for new logins.\nContinue?", "Settings", MessageBoxButton.OKCancel, MessageBoxImage.Question, null);
            if (dialogResult != MessageBoxResult.OK)
            {
                return;
            }

            // When SaveSettings returns false, no success message is shown.
            if (WorkareaConfigManager.SaveSettings() == false)
            {
                return;
            }

            MessageDialogs.Show(this, "Current settings were saved as default successfully.", "Settings", MessageBoxButton.OK, MessageBoxImage.Information, null);
        }

        private void LoadSettingsClick(object sender, RoutedEventArgs e)
        {
            MessageBoxResult dialogResult = MessageDialogs.Show(this, "Current settings will be replaced by defaults.\nContinue?", "Settings", MessageBoxButton.OKCancel, MessageBoxImage.Question, null);
            if (dialogResult != MessageBoxResult.OK)
            {
                return;
            }

            if (WorkareaConfigManager.LoadSettings() == false)
            {
                return;
            }

            MessageDialogs.Show(this, "Current settings were loaded successfully.", "Settings", MessageBoxButton.OK, MessageBoxImage.Information, null);
        }

        private void SaveAsSettingsClick(object sender, RoutedEventArgs e)
        {
            using (var d = new System.Windows.Forms.FolderBrowserDialog
            {
                ShowNewFolderButton = true,
                Description = "Export User Settings"
            })
            {
                if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                // Same save routine, with the chosen folder given as the target.
                if (WorkareaConfigManager.SaveSettings(d.SelectedPath) == false)
                {
                    return;
                }

                MessageDialogs.Show(this, "Current settings were saved successfully.", "Settings", MessageBoxButton.OK, MessageBoxImage.Information, null);
            }
        }

        private void LoadAsSettingsClick(object sender, RoutedEventArgs e)
        {
            using (var d = new System.Windows.Forms.FolderBrowserDialog
            {
                ShowNewFolderButton = false,
                Description = "Import User Settings"
            })
            {
                if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                // Same load routine, reading from the chosen folder; no success message when it
                // returns false.
                if (WorkareaConfigManager.LoadSettings(d.SelectedPath) == false)
                {
                    return;
                }

                MessageDialogs.Show(this, "All settings from source directory were loaded successfully.", "Settings", MessageBoxButton.OK, MessageBoxImage.Information, null);
            }
        }

        private void ResetSortcutsClick(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.ShortCutConfig.ResetToDefaults();
            // Refreshes the list's default view so the rows show the reset values, and then the
            // defaults are saved.
            System.Windows.Data.CollectionViewSource.GetDefaultView(ShortcutsListView.ItemsSource).Refresh();
            AppManager.Instance.ShortCutConfig.Save();
        }

        private void AssignSortcutClick(object sender, RoutedEventArgs e)
        {
            // If another operation already holds the captured combination, it is cleared first, so
            // the combination ends up on the edited operation alone.
            var existItem = AppManager.Instance.ShortCutConfig.FindShortcut(_editedKey, _editedModifirs);
            if (existItem != null && existItem.Operation != _editedItem.Operation)
            {
                existItem.AssignShortcut(Key.None, ModifierKeys.None);
            }
            _editedItem.AssignShortcut(_editedKey, _editedModifirs);
            HideShortcutEditor();

            AppManager.Instance.ShortCutConfig.Save();
        }

        private void AssignSMEventClick(object sender, RoutedEventArgs e)
        {
            var existItem = AppManager.Instance.ShortCutConfig.FindSMEvent(_editedSMEvent);
            if (existItem != null && existItem.Operation != _editedItem.Operation)
            {
                // Assigning event 0 removes the button from the clashing operation.
                existItem.AssignSMEvent(0);
            }
            _editedItem.AssignSMEvent(_editedSMEvent);
            HideShortcutEditor();

            AppManager.Instance.ShortCutConfig.Save();
        }

        private void CloseSortcutClick(object sender, RoutedEventArgs e)
        {
            HideShortcutEditor();
        }

        private void HideShortcutEditor()
        {
            ShortcutsList.Visibility = System.Windows.Visibility.Visible;
            ShortcutsAssign.Visibility = System.Windows.Visibility.Hidden;
            // Unsubscribing stops key presses from being taken as shortcut input once the list is
            // back.
            KeyDown -= ShortcutPreviewKeyDown;
        }

        private void ShortcutDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ShortcutsListView.SelectedItem == null)
            {
                return;
            }
            // Rows are KeyValuePair entries from Operations, so the item is cast through a
            // nullable pair to reach the ShortCutItem.
            _editedItem = (ShortcutsListView.SelectedItem as KeyValuePair<ShortCutOperation, ShortCutItem>?).Value.Value;
            // Starting from Key.None and event 0 means Assign without any input leaves the
            // operation with no shortcut or button.
            _editedKey = Key.None;
            _editedSMEvent = 0;
            ShortcutBox.Header = "Keyboard Shortcut for " + _editedItem.Name;
            SMEventBox.Header = "SpeechMike Button for " + _editedItem.Name;
            ShortcutLabel.Text = "Press Keyboard Keys\nor\nPress Assign for No Shortcut";
            SMLabel.Text = "Press SpeechMike Button\nor\nPress Assign for No Shortcut";
            ShortcutExists.Visibility = Visibility.Hidden;
            SMEventExists.Visibility = Visibility.Hidden;
            ShortcutsAssign.Visibility = System.Windows.Visibility.Visible;
            ShortcutsList.Visibility = System.Windows.Visibility.Hidden;
            // Key capture is active only while the assign panel is open; HideShortcutEditor
            // removes it.
            KeyDown += ShortcutPreviewKeyDown;
        }

        private void ShortcutPreviewKeyDown(object sender, KeyEventArgs e)
        {
            _editedKey = e.Key;
            // Modifiers come from the keyboard state at the moment of the press, so Ctrl+S is
            // captured as key S with Control.
            _editedModifirs = Keyboard.Modifiers;
            ShortcutLabel.Text = ShortCutConfig.GetShortCutStr(_editedKey, _editedModifirs);
            var existItem = AppManager.Instance.ShortCutConfig.FindShortcut(_editedKey, _editedModifirs);
            // Only a clash with a different operation is reported; pressing the row's own current
            // combination shows no warning.
            if (existItem != null && existItem.Operation != _editedItem.Operation)
            {
                ShortcutExists.Text = "Shortcut currently used by " + existItem.Name;
                ShortcutExists.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                ShortcutExists.Visibility = Visibility.Hidden;
            }
        }

        public void SpeechMikePressed(spmControlDeviceEvent eventid)
        {
            // Same capture-and-clash check as the keyboard path, applied to SpeechMike buttons.
            _editedSMEvent = eventid;
            SMLabel.Text = ShortCutConfig.GetSMEventStr(_editedSMEvent);
            var existItem = AppManager.Instance.ShortCutConfig.FindSMEvent(_editedSMEvent);
            if (existItem != null && existItem.Operation != _editedItem.Operation)
            {
                SMEventExists.Text = "SpeeckMike button currently used by " + existItem.Name;
                SMEventExists.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                SMEventExists.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        private void InitContextMenu(object sender, EventArgs e)
        {
            // The sender is passed on as a ToggleButton; any other sender type arrives as null.
            AppManager.Instance.InitContextMenu(sender as System.Windows.Controls.Primitives.ToggleButton);
        }

        private void FusionClick(object sender, RoutedEventArgs e)
        {
            // The clicked item's DataContext is a FusionItem. Its Kind becomes the default LUT,
            // and the preview box is rebound to the same item.
            AppManager.Instance.ToolbarViewModel.DefaultFusionLut = ((sender as FrameworkElement).DataContext as FusionItem).Kind;
            FusionColor.DataContext = (sender as FrameworkElement).DataContext as FusionItem;
        }

        private void RestoreQuestionClick(object sender, RoutedEventArgs e)
        {
            // Writes null under Questions; the message below reports this as restoring all warning
            // messages.
            WorkareaConfigManager.SavePrivateString("Questions", null);

            MessageDialogs.Show(AppManager.Instance.LastActiveWorkspace, "All warning messages have been restored.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
