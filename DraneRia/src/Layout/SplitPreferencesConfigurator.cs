using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DraneRia.Forms;
using DraneRia.Layout.Elements;

namespace DraneRia.Layout
{
    /// <summary>
    /// The series split (columns x rows of a tile control) the user last chose for a kind of
    /// series (series type and modality) on a workspace. Taken from the tiles when an encounter is
    /// left or the layout saved, given back to the tiles of a new encounter that no hanging
    /// protocol suits, and kept in SplitPreferences.cfg of the user's config folder.
    /// </summary>
    public static class SplitPreferencesConfigurator
    {
        private const string FileName = "SplitPreferences.cfg";
        private static List<WorkItemSeriesSplit> _splits = new List<WorkItemSeriesSplit>();

        private static string GetFileName()
        {
            return Path.Combine(WorkareaConfigManager.UserConfigPath(true), FileName);
        }

        public static void Load()
        {
            _splits = new List<WorkItemSeriesSplit>();
            var fileName = GetFileName();
            if (File.Exists(fileName))
            {
                try
                {
                    using (var stream = File.OpenRead(fileName))
                    {
                        _splits = (new XmlSerializer(typeof(List<WorkItemSeriesSplit>)).Deserialize(stream) as List<WorkItemSeriesSplit>) ?? new List<WorkItemSeriesSplit>();
                    }
                }
                catch (Exception ex)
                {
                    AppManager.LogError("Split preferences loading", ex);
                }
            }
        }

        /// <summary>
        /// The splits are the user's own, so a layout saved as the default keeps them in the
        /// user's folder too.
        /// </summary>
        public static void Save(bool toDefault)
        {
            try
            {
                using (var stream = new FileStream(GetFileName(), FileMode.Create))
                {
                    new XmlSerializer(typeof(List<WorkItemSeriesSplit>)).Serialize(stream, _splits);
                }
            }
            catch (Exception ex)
            {
                AppManager.LogError("Split preferences saving", ex);
            }
        }

        private static IEnumerable<Tuple<int, TileControl>> Controls()
        {
            var workspaces = AppManager.Instance.Workspaces;
            for (var i = 0; i < workspaces.Count; i++)
            {
                foreach (var control in workspaces[i].TileScreen.Items.Where(t => t.Series != null))
                {
                    yield return Tuple.Create(i, control);
                }
            }
        }

        private static WorkItemSeriesSplit GetSplit(int workspace, TileControl control)
        {
            return new WorkItemSeriesSplit
            {
                ImageSeriesTypes = new List<DraneRia.DataAccess.ImageSeriesType> { control.Series.SeriesType },
                Modality = control.Series.Modality,
                WorkSpaceId = workspace,
                Dimension = new Dimension(control.Cols, control.Rows)
            };
        }

        /// <summary>
        /// Remembers the splits of the tiles now shown.
        /// </summary>
        public static void SaveEncounterPreferences()
        {
            if (AppManager.Instance == null || !AppManager.Instance.IsInitialized)
            {
                return;
            }
            foreach (var item in Controls())
            {
                var split = GetSplit(item.Item1, item.Item2);
                var index = _splits.IndexOf(split);
                if (index >= 0)
                {
                    _splits[index] = split;
                }
                else
                {
                    _splits.Add(split);
                }
            }
        }

        /// <summary>
        /// Gives the tiles of the encounter now shown the splits remembered for their series.
        /// </summary>
        public static void SetEncounterPreferences()
        {
            foreach (var item in Controls().ToList())
            {
                var split = _splits.FirstOrDefault(t => t.Equals(GetSplit(item.Item1, item.Item2)));
                if (split != null && split.Dimension != null && (split.Dimension.Columns != item.Item2.Cols || split.Dimension.Rows != item.Item2.Rows))
                {
                    item.Item2.InitGrid(split.Dimension.Columns, split.Dimension.Rows);
                }
            }
        }
    }
}
