/*
 * A popup grid of menu items for picking a split layout by hovering and clicking. Hovering an item
 * highlights the rectangle from the top-left cell to that item, and opening the popup resets every
 * item to the normal brush. A click reports the chosen column and row counts through SplitClick,
 * closing the popup first when CloseOnClick is set.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DraneRia.Layout
{
    /// <summary>
    /// Interaction logic for SplitPopup.xaml
    /// </summary>
    public partial class SplitPopup : Popup
    {
        public event SplitClickEvent SplitClick;
        private readonly Brush _brushSelect;
        private readonly Brush _brush;
        public bool CloseOnClick { get; set; }

        public SplitPopup()
        {
            StaysOpen = false;
            // Theme resources are looked up once, with fixed brushes as fallbacks when a resource
            // is missing.
            _brushSelect = TryFindResource("HighlightBackground") as Brush ?? Brushes.SeaGreen;
            _brush = TryFindResource("Text.Foreground") as Brush ?? Brushes.WhiteSmoke;
            CloseOnClick = true;

            InitializeComponent();
        }

        public void PopupOpened(object sender, EventArgs e)
        {
            foreach (MenuItem element in ControlGrid.Children.Cast<MenuItem>().Where(children => children.GetType() == typeof(MenuItem)))
            {
                // The item's first visual child is taken as a Border, whose background is what
                // shows the highlight.
                Border t = VisualTreeHelper.GetChild(element, 0) as Border;
                t.Background = _brush;
            }
        }

        private void TextBox_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender == null || !(sender is MenuItem))
            {
                return;
            }

            MenuItem ele = sender as MenuItem;
            foreach (UIElement element in ControlGrid.Children.Cast<UIElement>().Where(children => children.GetType() == typeof(MenuItem)))
            {
                // Items at or above the hovered row and at or left of its column are highlighted;
                // hovering row 1, column 2 lights a block of 2 rows by 3 columns.
                if (Grid.GetRow(element) <= Grid.GetRow(ele) && Grid.GetColumn(element) <= Grid.GetColumn(ele))
                {
                    Border t = VisualTreeHelper.GetChild(element, 0) as Border;
                    t.Background = _brushSelect;
                }
                else
                {
                    Border t = VisualTreeHelper.GetChild(element, 0) as Border;
                    t.Background = _brush;
                }
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (CloseOnClick)
            {
                IsOpen = false;
            }

            if (SplitClick != null)
            {
                // Grid indices are zero-based, so one is added to each: clicking column 2, row 1
                // reports 3 and 2.
                SplitClick(this, (UInt16)(Grid.GetColumn((UIElement)sender) + 1), (UInt16)(Grid.GetRow((UIElement)sender) + 1));
            }
        }
    }
}
