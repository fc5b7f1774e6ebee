/*
 * Visual-tree search helpers, enum description lookup and a date-period formatter, plus a bare
 * DependencyObject whose one Target property a binding can be attached to.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DraneRia.Layout;

namespace DraneRia.Utils
{
    public static class InternalUtils
    {
        /// <summary>
        /// Checks all direct children before descending, then searches each child's subtree in
        /// order. It returns the first T found, or default when parent is null or nothing matches.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent != null)
            {
                DependencyObject child;
                int count = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < count; i++)
                {
                    child = VisualTreeHelper.GetChild(parent, i);
                    if (child != null && child is T)
                    {
                        return (T)child;
                    }
                }
                for (int i = 0; i < count; i++)
                {
                    child = FindChild<T>(VisualTreeHelper.GetChild(parent, i));
                    if (child != null && child is T)
                    {
                        return (T)child;
                    }
                }
            }
            return default(T);
        }

        /// <summary>
        /// Walks up the visual tree and returns the nearest ancestor of type T, or null once the
        /// root is passed.
        /// </summary>
        public static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);
            if (parentObject == null) return null;

            T parent = parentObject as T;
            if (parent == null)
                return FindParent<T>(parentObject);
            else
                return parent;
        }

        public static string GetDatePeriod(DateTime? from, DateTime? to)
        {
            // Two dates on the same day give a single date. Otherwise each present end adds a From
            // or an Until part, so two nulls give an empty string and an end date alone gives a
            // string that starts with a space.
            if (from == null || to == null || from.Value.Date != to.Value.Date)
                return (from == null ? "" : ("From " + from.Value.ToString("d-MMM-yyyy", AppManager.Instance.Culture)))
                      + (to == null ? "" : (" Until " + to.Value.ToString("d-MMM-yyyy", AppManager.Instance.Culture)))
                      ;
            else return from.Value.ToString("d-MMM-yyyy", AppManager.Instance.Culture);
        }

        /// <summary>
        /// Returns the text of the first DescriptionAttribute on the enum member, or the member's
        /// name when it has none.
        /// </summary>
        public static string GetDescription(this global::System.Enum item)
        {
            var attrs = item.GetType().GetMember(item.ToString())[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
            var desc = (attrs.Length > 0 ? ((DescriptionAttribute)attrs[0]).Description : item.ToString());
            return desc;
        }

        public static string[] GetEnumList(Type enumType)
        {
            // Same lookup as GetDescription for every value, in the order Enum.GetValues returns
            // them.
            return (from object t in global::System.Enum.GetValues(enumType).Cast<object>()
                    let attrs = t.GetType().GetMember(t.ToString())[0].GetCustomAttributes(typeof(DescriptionAttribute), false)
                    select (attrs.Length > 0 ? ((DescriptionAttribute)attrs[0]).Description : t.ToString())).ToArray<string>();
        }

        public class BindingEvaluator : DependencyObject
        {
            public static readonly DependencyProperty TargetProperty = DependencyProperty.Register("Target", typeof(object), typeof(BindingEvaluator));
            public object Target
            {
                get { return GetValue(TargetProperty); }
                set { SetValue(TargetProperty, value); }
            }
        }

    }
}
