/*
 * Defines worklist sub-list kinds, a handler taking the new sub-list when the current list
 * changes, and tool-reset timing.
 */
namespace DraneRia.ViewModels
{
    public enum SubListKind
    {
        MyWorklist,
        AllStat,
        AllUrgent,
        Parked,
        Shared
    }
    public delegate void CurrentListChangingEventHandler(WorkSubList newList);
    public enum ResetToolKind
    {
        NewView,
        NewEncounter,
        Never
    }
}
