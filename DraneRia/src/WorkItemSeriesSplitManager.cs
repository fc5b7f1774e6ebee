/*
 * Keeps one process-wide list of split layouts, one for each combination of series types, modality
 * and workspace. AddOrUpdate finds an existing entry through Equals and stores the new object only
 * when its Dimension columns or rows differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneRia.DataAccess;
using DraneRia.Layout.Elements;

namespace DraneRia
{
    public class WorkItemSeriesSplit : IEquatable<WorkItemSeriesSplit>
    {
        public List<ImageSeriesType> ImageSeriesTypes { get; set; }
        public string Modality { get; set; }
        public int WorkSpaceId { get; set; }
        public Dimension Dimension { get; set; }

        /// <summary>
        /// Dimension is not compared. The types match when the counts agree and every type in other
        /// appears here, in any order, and Modality ignores case.
        /// </summary>
        public bool Equals(WorkItemSeriesSplit other)
        {
            if (ImageSeriesTypes.Count != other.ImageSeriesTypes.Count) return false;
            if (other.ImageSeriesTypes.Any(type => !ImageSeriesTypes.Contains(type))) return false;

            if (!String.Equals(Modality, other.Modality, StringComparison.OrdinalIgnoreCase)) return false;

            if (WorkSpaceId != other.WorkSpaceId) return false;

            return true;
        }

        /// <summary>
        /// Compares only the split layout: the columns and rows of the two Dimensions.
        /// </summary>
        public static bool SeriesSplitEquals(WorkItemSeriesSplit split1, WorkItemSeriesSplit split2)
        {

            return split1.Dimension == split2.Dimension || split1.Dimension != null && split2.Dimension != null
                && split1.Dimension.Columns == split2.Dimension.Columns && split1.Dimension.Rows == split2.Dimension.Rows;
        }
    }

    public static class WorkItemSeriesSplitManager
    {
        public static void AddOrUpdate(WorkItemSeriesSplit split)
        {
            var index = SeriesSplits.IndexOf(split);
            if (index >= 0)
            {
                // A match with the same columns and rows keeps the stored object. For a stored 2
                // by 1 split, an incoming 2 by 1 is dropped, while a 1 by 2 replaces it.
                if (!WorkItemSeriesSplit.SeriesSplitEquals(split, SeriesSplits[index]))
                {

                    SeriesSplits[index] = split;
                }
            }
            else
            {

                SeriesSplits.Add(split);
            }
        }

        private static readonly List<WorkItemSeriesSplit> SeriesSplits = new List<WorkItemSeriesSplit>();
    }

}
