// Stand-in for Zalvovel.Theme.Controls.MenuButton of the maker's WPF theme library: a button of the viewer's
// top bar (Sign, Finalize, Report, ...). Without items it behaves as a Button; with items (ItemsSource) a click
// drops down a menu of them below the button instead of raising Click. The menu's MenuItems look their style
// up through the button, so a MenuItem style in the button's Resources (the item click handler) applies.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Zalvovel.Theme.Controls
{
    public class MenuButton : Button
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(IEnumerable), typeof(MenuButton));

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        protected override void OnClick()
        {
            if (ItemsSource == null || !ItemsSource.GetEnumerator().MoveNext())
                base.OnClick();
            else
                new ContextMenu { ItemsSource = ItemsSource, PlacementTarget = this, Placement = PlacementMode.Bottom }.IsOpen = true;
        }
    }
}
