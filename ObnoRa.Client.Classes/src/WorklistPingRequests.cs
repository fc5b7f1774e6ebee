/*
 * Worklist polling shapes: a ping request sends an update flag and fetch settings, and the reply
 * returns worklist data, a tick, the settings and an error string. Each WorkListItem groups a
 * patient with a current encounter and two history arrays.
 */
namespace ObnoRa.Client.Classes
{
    public class WorkListItem
    {
        public Patient Patient;
        public Encounter Current;
        public Encounter[] RelevantHistory;
        public Encounter[] OtherHistory;
        public long FileCheckSum;
    }

    public enum AutoFetchType
    {
        /// <summary>
        /// Unknown is -1, so the zero default is WorklistHistory.
        /// </summary>
        Unknown = -1,
        WorklistHistory = 0,
        WorklistRelevantHistory = 1,
        WorklistOnly = 2,
        Manual = 3
    }

    /// <summary>
    /// Values equal the minute count, so (int)Minute_15 is 15; Manual and Unknown share 0.
    /// </summary>
    public enum UpdateIntervalEnum
    {
        Unknown = 0,
        Minute_1 = 1,
        Minute_5 = 5,
        Minute_10 = 10,
        Minute_15 = 15,
        Minute_30 = 30,
        // No polling: the worklist is fetched only on request.
        Manual = Unknown,
    }

    public class PingProviderRequest
    {
        public long UpdateFlag;
        public AutoFetchType AutoFetch;
        public UpdateIntervalEnum WorklistUpdateMinutes;
    }

    public class WorklistData
    {
        public WorkListItem[] Worklist;
        public Staff[] Staffs;
    }

    public class PingProviderResponse
    {
        public WorklistData Worklist;
        public long LastUpdateTick;
        public AutoFetchType AutoFetch;
        public UpdateIntervalEnum WorklistUpdateMinutes;
        public string Error;
    }
}
