/*
 * A combo box whose Title summarizes which of its items are selected, prefixed by DefaultTitle.
 * The title is recomputed whenever ItemsSource is replaced and whenever CheckClick runs.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DraneRia.ViewModels;

namespace DraneRia.Layout
{
    /// <summary>
    /// Interaction logic for DropdownFilter.xaml
    /// </summary>
    public partial class DropdownFilter : ComboBox
    {
        public static readonly DependencyProperty DefaultTitleProperty = DependencyProperty.Register("DefaultTitleProperty", typeof(string), typeof(DropdownFilter), new UIPropertyMetadata(null));
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(DropdownFilter), new UIPropertyMetadata(string.Empty));


        public DropdownFilter()
        {
            InitializeComponent();

            // Subscribing through the property descriptor refreshes the title each time a new
            // collection is assigned to ItemsSource; changes inside the same collection do not
            // trigger it.
            var dpd = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(ItemsSourceProperty, typeof(ComboBox));
            if (dpd != null)
            {
                dpd.AddValueChanged(this, (sender, args) =>
                {
                    UpdateTitle();
                });
            }
        }

        public string DefaultTitle
        {
            get { return (string)this.GetValue(DefaultTitleProperty); }
            set { this.SetValue(DefaultTitleProperty, value); }
        }
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { this.SetValue(TitleProperty, value); }
        }

        /// <summary>
        /// Builds the title from the items, each treated as a SelectedItem. With DefaultTitle
        /// "Status" and items A selected, B not and C selected, the result is "Status: A, C". With
        /// all items selected it is "Status: All", and with none selected it is just "Status". A
        /// null or empty source leaves isAll true and also gives "Status: All".
        /// </summary>
        private void UpdateTitle()
        {
            string all = "";
            bool isAll = true;

            foreach (SelectedItem item in ItemsSource ?? new object[0])
            {
                if (item.IsSelected)
                {
                    all += (all != "" ? ", " : "") + item.Name;
                }
                else
                {
                    isAll = false;
                }
            }
            Title = DefaultTitle + (isAll ? ": All" : (all != "" ? ": " + all : ""));
        }
        private void CheckClick(object sender, RoutedEventArgs e)
        {
            UpdateTitle();
        }
    }
}
