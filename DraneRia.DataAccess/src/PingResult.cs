/*
 * Reply to a ping: the current worklist, an update tick, auto-fetch and refresh settings, and any
 * connection error.
 */
namespace DraneRia.DataAccess
{
	public class PingResult
	{
		public RadiologyItem[] Worklist;
		public long LastUpdateTick;
		public AutoFetchType AutoFetch;
		public UpdateIntervalEnum WorklistUpdateMinutes;		
		public string ConnectError;
	}
}
