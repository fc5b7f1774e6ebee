using System.Collections.Generic;
using System.Linq;
using DraneRia.DataAccess;

namespace DraneRia.ViewModels
{
    /// <summary>
    /// One list of the worklist navigator (My worklist, All STAT, All urgent, Parked, or a shared
    /// list of a reading team): the worklist studies that belong to it.
    /// </summary>
    public class WorkSubList : RadiologyBaseList
    {
        public WorkSubList(SubListKind kind, long id, string name)
        {
            Kind = kind;
            Id = id;
            _name = name;
        }

        public SubListKind Kind { get; private set; }

        /// <summary>
        /// The reading team of a shared list; 0 for the others.
        /// </summary>
        public long Id { get; private set; }

        private readonly string _name;

        /// <summary>
        /// The navigator's text: the list's name and its count of studies ("Parked (3)"), raised by Fill.
        /// </summary>
        public string Name
        {
            get { return _name + (ListSource.Count > 0 ? " (" + ListSource.Count + ")" : ""); }
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Studies still waiting in a shared list: every open procedure is shared.
        /// </summary>
        public static bool IsShared(RadiologyItemModel item)
        {
            return !item.IsSharedTaken && item.Data.Encounter.Procedures.Any() && item.Data.Encounter.Procedures.All(t => t.IsShared);
        }

        public bool Contains(RadiologyItemModel item)
        {
            var encounter = item.Data.Encounter;
            switch (Kind)
            {
                case SubListKind.MyWorklist:
                    return !encounter.IsParked && !IsShared(item);
                case SubListKind.AllStat:
                    return !encounter.IsParked && encounter.EmergencyCase == EncounterEmergencyStatus.STAT;
                case SubListKind.AllUrgent:
                    return !encounter.IsParked && encounter.EmergencyCase == EncounterEmergencyStatus.Urgent;
                case SubListKind.Parked:
                    return encounter.IsParked;
                default:
                    return !encounter.IsParked && IsShared(item) && encounter.Procedures.Any(t => t.ReadingTeam != null && t.ReadingTeam.Id == Id);
            }
        }

        /// <summary>
        /// Takes the studies of this list from the whole worklist.
        /// </summary>
        public void Fill(IEnumerable<RadiologyItemModel> items)
        {
            ListSource.Clear();
            foreach (var item in items.Where(Contains))
                ListSource.Add(item);
            FillDisplayList(null);
            OnPropertyChanged("Name");
        }
    }
}
