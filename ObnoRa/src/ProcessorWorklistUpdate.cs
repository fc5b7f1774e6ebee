using System.Collections.Generic;
using System.Linq;

namespace ObnoRa.Source
{
    public partial class ProcessorWorklist
    {
        /// <summary>
        /// Merges a fetched worklist. A full list replaces the worklist (known items keep their
        /// objects and downloaded file data); a part only updates or adds its items. Procedures and
        /// addenda still waiting in the upload queue are applied first, and an item they finish
        /// completely is left out. The file groups of the download follow the worklist.
        /// </summary>
        private void UpdateWorkListData(WorkListData data, bool isPart, EnqueuedData enqueuedData)
        {
            var groups = new List<FileGroup>();
            lock (this._worklistLock)
            {
                if (this._worklist == null)
                    this._worklist = new List<WorkListItem>();

                var newList = isPart ? this._worklist.ToList() : new List<WorkListItem>();
                foreach (var item in data.Worklist)
                {
                    if (enqueuedData != null)
                    {
                        enqueuedData.CheckEncounter(item.Current.EncounterData);
                        if (item.Current.EncounterData.Procedures.All(t => t.Locked && !t.Shared) &&
                            item.Current.EncounterData.AddendumRequests == null)
                            continue;
                    }
                    var current = this._worklist.FirstOrDefault(t => t.Current.Id == item.Current.Id);
                    if (current == null)
                    {
                        if (isPart)
                            newList.Insert(0, item);
                        else
                            newList.Add(item);
                    }
                    else
                    {
                        this.UpdateEncounterInternal(current, item, true);
                        if (!isPart)
                            newList.Add(current);
                    }
                }
                this._worklist.Clear();
                this._worklist.AddRange(newList);
                this.UpdateDictionaries(data.Staffs);

                // The worklist encounter is downloaded with the reports of its history, the history
                // encounters on their own.
                foreach (var item in isPart ? data.Worklist.Select(t => this._worklist.FirstOrDefault(w => w.Current.Id == t.Current.Id)).Where(t => t != null) : this._worklist)
                {
                    groups.Add(new FileGroup(item.Current, true));
                    groups.AddRange(item.RelevantHistory.Concat(item.OtherHistory).Select(t => new FileGroup(t, false)));
                }
            }

            if (isPart)
                groups.ForEach(ProviderManager.ProcessorDownload.UpdateWorklistGroup);
            else
                ProviderManager.ProcessorDownload.UpdateWorklistGroups(groups);
        }
    }
}
