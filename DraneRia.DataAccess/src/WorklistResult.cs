/*
 * Bundles a RadiologyItem array, update tick, fetch and interval settings, and a nullable
 * auth-error time.
 */
using System;

namespace DraneRia.DataAccess {
	public class WorklistResult {
		public RadiologyItem[] Items;
		public long LastUpdateTick;

		public AutoFetchType AutoFetch;
		public UpdateIntervalEnum WorklistUpdateMinutes;
		public DateTime? LastAuthError;
	}
}
