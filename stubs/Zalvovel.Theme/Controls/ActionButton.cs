// Stand-in for Zalvovel.Theme.Controls.ActionButton of the maker's WPF theme library: a button for actions
// (Refresh, Search, Sign, ...); it behaves as a Button.
using System.Windows.Controls;

namespace Zalvovel.Theme.Controls
{
    public class ActionButton : Button
    {
    }
}
