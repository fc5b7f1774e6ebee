/*
 * Turns enum values into display text by taking the text of each member's DescriptionAttribute, or
 * the member name when none is set.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace DraneRia.DataAccess
{
    public static class EnumUtils
    {
        /// <summary>
        /// Neat trick to get the description defined by Enum.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public static string GetDescription(Enum item)
        {
            // The member is looked up by the name ToString gives, so item must be a single named
            // member; for any other value the member array is empty.
            var attrs = item.GetType().GetMember(item.ToString())[0].GetCustomAttributes(typeof(DescriptionAttribute), false); ;

            if (attrs.Length == 0)
            {
                return item.ToString();
            }

            return ((DescriptionAttribute)attrs[0]).Description;
        }

        public static string[] GetDescriptions(Type enumType)
        {
            return Enum.GetValues(enumType).Cast<object>().Select(t =>
            {
                // Enum.GetValues orders by underlying value, so PeerScoreEnum yields "Unassigned",
                // "1", "2A", "2B" and so on.
                var attrs = t.GetType().GetMember((t.ToString()))[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

                if (attrs.Length == 0)
                {
                    return t.ToString();
                }

                return ((DescriptionAttribute)attrs[0]).Description;
            }).ToArray();
        }
    }
}
