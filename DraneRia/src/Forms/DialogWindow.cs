/*
 * WPF content control whose CanClose lets subclasses refuse closing; it allows closing by default.
 */
using System.Windows.Controls;

namespace DraneRia.Forms
{
    public class DialogWindow : ContentControl
    {
        public virtual bool CanClose()
        {
            return true;
        }
    }
}
