/*
 * Lazily yields all visual descendants of type T, depth-first. Each child is yielded if it
 * matches, and then its own subtree is searched.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace DraneRia.Utils
{
    public static class ChildrenCollection
    {
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj)
            where T : DependencyObject
        {
            // A null root yields an empty sequence rather than throwing.
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    // Descendants of non-matching children are searched too. Each tree level adds
                    // a nested iterator, so every deep match passes up through one iterator per
                    // level.
                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }
    }
}
