/*
 * Holds a static table that maps history step numbers to display labels: 0 is the current item and
 * 1 to 3 are priors. The static constructor fills the table once, before GetList is first called.
 */
using System.Collections.Generic;

namespace DraneRia.Forms
{
    public static class HistoryStudySteps
    {
        private static readonly Dictionary<int, string> list;

        static HistoryStudySteps()
        {
            list = new Dictionary<int, string>();

            list = new Dictionary<int, string>() {
                { 0, "Current" },
                { 1, "Prior 1" },
                { 2, "Prior 2" },
                { 3, "Prior 3" }
            };
        }

        /// <summary>
        /// Hands out the one shared dictionary, not a copy, so any caller that adds or removes
        /// entries changes the labels every other caller sees.
        /// </summary>
        public static Dictionary<int, string> GetList()
        {
            return list;
        }
    }
}
