// Stand-in for Zalvovel.Theme.Controls.MenuButton of the maker's WPF theme library: a button of the viewer's
// top bar (Sign, Finalize, Report, ...); it behaves as a Button.
using System.Windows.Controls;

namespace Zalvovel.Theme.Controls
{
    public class MenuButton : Button
    {
    }
}
