/*
 * Modal dialog that collects a positive distance and a unit. On OK it stores both in read-only
 * properties and closes with DialogResult true; otherwise it shows an inline error and refocuses
 * the distance box.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DraneRia.Forms
{
    /// <summary>
    /// Interaction logic for CalibrationDialog.xaml
    /// </summary>
    public partial class CalibrationDialog : Zalvovel.Theme.Controls.ZalvovelWindow
    {
        public string Unit { get; private set; }
        public double Value { get; private set; }

        public CalibrationDialog()
        {
            InitializeComponent();
        }

        void ButtonOkClick(object sender, RoutedEventArgs e)
        {
            double d;
            
            // Unparsable text, zero and negatives are all rejected. Parsing uses the current
            // culture, so whether "2.5" or "2,5" is accepted depends on the locale.
            if (double.TryParse(DistanceBox.Text.Trim(), out d) && d > 0)
            {
                Value = d;
                Unit = UnitBox.Text.Trim();
                DialogResult = true;
            }
            else
            {
                ErrorPanel.Visibility = Visibility.Visible;
                ErrorText.Text = "Please enter valid positive value.";
                DistanceBox.SelectAll();
                DistanceBox.Focus();
            }
        }
    }
}
