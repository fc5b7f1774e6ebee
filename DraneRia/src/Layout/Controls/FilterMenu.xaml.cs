/*
 * Shows a single shared context menu that lists SelectedItem entries for a data grid column. It
 * turns the ticked names into a newline-joined filter stored in the column's HeaderStringFormat,
 * then asks WorkareaConfigManager to sort and filter the grid again. Show creates the menu on
 * first use and points it at the current column, grid and items, so it must run before any click
 * is handled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using DraneRia.ViewModels;
using System.Windows.Data;
using System.Linq;

namespace DraneRia.Layout.Controls
{
    /// <summary>
    /// Interaction logic for FilterMenu.xaml
    /// </summary>
    public partial class FilterMenu : ContextMenu
    {
        /// <summary>
        /// One static menu and view source are reused for every column, so each Show call
        /// overwrites the target, items, column and grid of the previous call.
        /// </summary>
        private static FilterMenu _menu;
        private static CollectionViewSource _menuSource;

        public Forms.WorkareaWindow Workspace;
        private DataGridColumn _column;
        private DataGrid _grid;

        public static void Show(UIElement target, DataGridColumn column, DataGrid grid, SelectedItem[] items)
        {
            if (_menu == null)
            {
                _menu = new FilterMenu();
                _menuSource = _menu.Resources["FilterSource"] as CollectionViewSource;
            }
            _menu.PlacementTarget = target;
            _menuSource.Source = items;
            _menu._column = column;
            _menu._grid = grid;
            _menu.IsOpen = true;
        }
        public FilterMenu()
        {
            InitializeComponent();
        }
        void ItemClick(object sender, RoutedEventArgs e)
        {
            // A clicked item that has a Tag clears every selection and removes the column's
            // filter. Any other item rebuilds the filter from the names that are ticked.
            if ((sender as MenuItem).Tag != null)
            {
                foreach (SelectedItem item in _menuSource.Source as System.Collections.Generic.IEnumerable<SelectedItem>)
                    item.IsSelected = false;
                _column.HeaderStringFormat = null;
            }
            else
            {
                string names = string.Join("\n", (_menuSource.Source as System.Collections.Generic.IEnumerable<SelectedItem>).Where(t => t.IsSelected).Select(t => t.Name));
                // With "A" and "B" ticked, the format becomes "A\nB". With nothing ticked, Join
                // gives an empty string, which is stored as null so the column carries no filter.
                _column.HeaderStringFormat = string.IsNullOrEmpty(names) ? null : names;
            }
            WorkareaConfigManager.SortFilterGrid(_grid);
        }
    }
}
