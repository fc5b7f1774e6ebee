/*
 * Code-behind for a small audio panel. The record, play and delete buttons forward to the shared
 * AudioViewModel held by AppManager, and a right-click on the player label opens a popup naming
 * the audio devices.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DraneRia.Layout
{
    /// <summary>
    /// Interaction logic for SoundPanel.xaml
    /// </summary>
    public partial class SoundPanel : UserControl
    {
        public SoundPanel()
        {
            InitializeComponent();
        }

        private void RecordButton_Click(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.AudioViewModel.Record();
        }

        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.AudioViewModel.Play();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.AudioViewModel.EraseRecord();
        }

        private void LabelPlayer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Pressed)
            {
               
                // The first device name fills the record item and the second fills the play item
                // before the popup opens.
                var deviceNames= AppManager.Instance.AudioViewModel.Recorder.GetDeviceInfo();
                this.RecordItem.Content = deviceNames[0];
                this.PlayItem.Content = deviceNames[1];
                PopupInfo.IsOpen = true;
            }
        }
    }
}
