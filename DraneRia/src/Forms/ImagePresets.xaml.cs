namespace DraneRia.Forms
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ImagePresets.xaml
    /// </summary>
    public partial class ImagePresets : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML.
        /// </summary>
        public ImagePresets()
        {
            InitializeComponent();
        }
    }
}
