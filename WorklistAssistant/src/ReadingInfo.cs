using Radiology.Entities;

namespace WorklistAssistant
{
    /// <summary>
    /// Counts of one worklist of an account, by urgency. A null Team means the account's own list.
    /// </summary>
    public class ReadingInfo
    {
        public ReadingTeam Team { get; set; }
        public int CountStat { get; set; }
        public int CountUrgent { get; set; }
        public int CountRegular { get; set; }
    }
}
