/*
 * Shows one shared context menu of selectable values for filtering a DataGrid column. Show creates
 * the menu once, points its XAML FilterSource view at the given items and remembers the column and
 * grid. ItemClick stores the selection in the column's HeaderStringFormat and then passes the grid
 * to WorkareaConfigManager.SortFilterGrid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using DraneRia.ViewModels;
using DraneRia.Forms;

namespace DraneRia.Layout
{
    public partial class FilterMenu : ContextMenu
    {
        private static FilterMenu _menu;
        private static CollectionViewSource _menuSource;

        public WorkareaWindow Workspace;
        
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

        private void ItemClick(object sender, RoutedEventArgs e)
        {
            // An item with a Tag clears the filter: every value is deselected and the header
            // format is reset.
            if ((sender as MenuItem).Tag != null)
            {
                foreach (var item in _menuSource.Source as IEnumerable<SelectedItem>)
                {
                    item.IsSelected = false;
                }
                _column.HeaderStringFormat = null;
            }
            else
            {
                // Selected names are joined with a newline between each, so A and B become A, a
                // line break, then B; with nothing selected the header format becomes null rather
                // than an empty string.
                string filter = String.Join("\n", (_menuSource.Source as IEnumerable<SelectedItem>).Where(t => t.IsSelected).Select(t => t.Name));
                _column.HeaderStringFormat = (String.IsNullOrEmpty(filter) ? null : filter);
            }

            WorkareaConfigManager.SortFilterGrid(_grid);
        }
    }
}
