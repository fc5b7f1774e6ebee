/*
 * Delegate that receives a WPF Key and ModifierKeys and returns a bool to its caller.
 */
using System.Windows;
using System.Windows.Input;

namespace DraneRia.Utils
{
    public delegate bool BrowserKeyHandler(object sender, Key key, ModifierKeys modifiers);
}
