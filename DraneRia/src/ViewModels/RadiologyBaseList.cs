using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace DraneRia.ViewModels
{
    /// <summary>
    /// Base of the study lists: the rows as loaded (ListSource) and the rows shown (List), which
    /// are ListSource filtered by the grid's column filters and sorted by its sort column.
    /// </summary>
    public class RadiologyBaseList : INotifyPropertyChanged
    {
        /// <summary>
        /// A column filter of a grid: the row property and the values (as shown in the filter
        /// menu) a row must have to be shown.
        /// </summary>
        public class GridFilter
        {
            public PropertyInfo Property { get; set; }
            public string[] Values { get; set; }
        }

        protected bool _isRefreshing;
        protected ListSortDirection _defaultDirection = ListSortDirection.Ascending;

        public RadiologyBaseList()
        {
            ListSource = new ObservableCollection<ListItemModel>();
            List = new ObservableCollection<ListItemModel>();
        }

        public ObservableCollection<ListItemModel> ListSource { get; private set; }

        public ObservableCollection<ListItemModel> List { get; private set; }

        public bool IsRefreshing
        {
            get { return _isRefreshing; }
            set
            {
                if (_isRefreshing != value)
                {
                    _isRefreshing = value;
                    OnPropertyChanged("IsRefreshing");
                }
            }
        }

        public string SortBy { get; private set; }

        public ListSortDirection SortDirection { get; private set; }

        public GridFilter[] Filter { get; private set; }

        private bool _isCheckedAll;
        /// <summary>
        /// The "select all" box of the grid: setting it selects or clears every shown row.
        /// </summary>
        public bool IsCheckedAll
        {
            get { return _isCheckedAll; }
            set
            {
                _isCheckedAll = value;
                foreach (var item in List)
                    item.IsSelected = value;
                OnPropertyChanged("IsCheckedAll");
            }
        }

        /// <summary>
        /// Sorts by the named row property (no name: the default direction on the load order)
        /// and filters with the given column filters; null keeps the current filters.
        /// </summary>
        public void SortFilter(string sortBy, ListSortDirection direction, GridFilter[] filter)
        {
            SortBy = sortBy;
            SortDirection = direction;
            if (filter != null)
                Filter = filter;
            FillDisplayList(null);
        }

        /// <summary>
        /// Rebuilds List from ListSource; selected, when given, is selected afterwards.
        /// </summary>
        public void FillDisplayList(ListItemModel selected)
        {
            IEnumerable<ListItemModel> items = ListSource.Where(IsShown);
            if (!string.IsNullOrEmpty(SortBy))
            {
                Func<ListItemModel, object> key = t => GetValue(t, SortBy);
                items = SortDirection == ListSortDirection.Ascending ? items.OrderBy(key, ValueComparer.Instance) : items.OrderByDescending(key, ValueComparer.Instance);
            }
            else if (_defaultDirection == ListSortDirection.Descending)
            {
                items = items.Reverse();
            }

            List.Clear();
            foreach (var item in items)
                List.Add(item);
            if (selected != null && List.Contains(selected))
                selected.IsSelected = true;
            CheckCheckedAll();
            OnPropertyChanged("List");
        }

        public void CheckCheckedAll()
        {
            _isCheckedAll = List.Count > 0 && List.All(t => t.IsSelected);
            OnPropertyChanged("IsCheckedAll");
        }

        public void Clear()
        {
            ListSource.Clear();
            List.Clear();
            CheckCheckedAll();
        }

        /// <summary>
        /// Removes the row of an encounter from the list.
        /// </summary>
        public virtual void RemoveItem(int encounterId)
        {
            foreach (var item in ListSource.OfType<RadiologyItemModel>().Where(t => t.Data.Encounter.Id == encounterId).ToArray())
            {
                ListSource.Remove(item);
                List.Remove(item);
            }
            CheckCheckedAll();
        }

        private bool IsShown(ListItemModel item)
        {
            if (Filter == null)
                return true;
            foreach (var filter in Filter)
            {
                if (filter.Property == null || filter.Values == null || !filter.Property.DeclaringType.IsInstanceOfType(item))
                    continue;
                if (!filter.Values.Contains(FilterText(filter.Property.GetValue(item))))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The text of a value as the grid's filter menu lists it.
        /// </summary>
        private static string FilterText(object value)
        {
            string text = value is DateTime ? ((DateTime)value).ToString("dd-MMM-yyyy") : value?.ToString();
            return string.IsNullOrEmpty(text) ? "<empty>\x01" : text;
        }

        private static object GetValue(ListItemModel item, string propertyName)
        {
            var property = item.GetType().GetProperty(propertyName);
            return property != null ? property.GetValue(item) : null;
        }

        private class ValueComparer : IComparer<object>
        {
            public static readonly ValueComparer Instance = new ValueComparer();

            public int Compare(object x, object y)
            {
                if (x == null || y == null)
                    return x == null ? (y == null ? 0 : -1) : 1;
                if (x is IComparable && x.GetType() == y.GetType())
                    return ((IComparable)x).CompareTo(y);
                return string.Compare(x.ToString(), y.ToString(), StringComparison.CurrentCultureIgnoreCase);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
