/*
 * Plain data holder pairing a notifying model with a kind number, name and selected item.
 */
using System.ComponentModel;

namespace DraneRia.ViewModels
{
    public class FilterElement
    {
        public INotifyPropertyChanged Model { get; set; }
        public int Kind { get; set; }
        public string Name { get; set; }
        public SelectedItem Item { get; set; }
    }
}
