using System.Windows;
using System.Windows.Controls;

namespace DraneRia.Layout.Controls
{
    /// <summary>
    /// Interaction logic for StatusDownload.xaml
    /// </summary>
    public partial class StatusDownload : UserControl
    {
        /// <summary>
        /// Has no behaviour beyond loading its XAML, which is an empty Grid.
        /// </summary>
        public StatusDownload()
        {
            InitializeComponent();
        }
    }
}
