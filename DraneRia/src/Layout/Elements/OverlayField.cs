/*
 * Holds an internally accessible list of ValueItem entries for an overlay field.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DraneRia.DataAccess;

namespace DraneRia.Layout.Elements
{
    public class OverlayField
    {
        internal List<ValueItem> Items;
        public OverlayField()
        {
             // The list starts empty, not null, so items can be added without a null check.
             Items = new List<ValueItem>();
        }
    }

}
