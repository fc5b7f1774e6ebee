/*
 * Keeps one process-wide list of series positions, keyed by workspace id and work item id.
 * AddOrUpdate relies on Equals, which List.IndexOf reaches through IEquatable, so a position whose
 * key is already stored replaces the stored one. Get looks the id pair up directly, and IsEmpty
 * reports whether anything was stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneRia.DataAccess;

namespace DraneRia
{
    public class SeriesPosition : IEquatable<SeriesPosition>
    {
        public ImageSeriesType ImageSeriesType { get; set; }
        public string Modality { get; set; }
        public int WorkSpaceId { get; set; }
        public int WorkItemId { get; set; }

        /// <summary>
        /// Ignores ImageSeriesType and Modality, so two positions with the same ids count as one
        /// entry.
        /// </summary>
        public bool Equals(SeriesPosition other)
        {
            if (WorkSpaceId != other.WorkSpaceId) return false;

            if (WorkItemId != other.WorkItemId) return false;

            return true;
        }
    }
    public static class SeriesPositionManager
    {
        public static void AddOrUpdate(SeriesPosition position)
        {
            var index = SeriesPositions.IndexOf(position);
            if (index < 0)
                SeriesPositions.Add(position);
            else
                SeriesPositions[index] = position;
        }

        public static SeriesPosition Get(int workSpaceId, int workItemId)
        {
            var positions = SeriesPositions.FirstOrDefault(x => x.WorkItemId == workItemId && x.WorkSpaceId == workSpaceId);
            return positions;
        }

        public static bool IsEmpty()
        {
            return SeriesPositions.Count == 0;
        }

        private static readonly List<SeriesPosition> SeriesPositions = new List<SeriesPosition>();
    }
}
