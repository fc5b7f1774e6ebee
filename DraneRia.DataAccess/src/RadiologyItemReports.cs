/*
 * Extends RadiologyItem with the typed reports that belong to it.
 */
namespace DraneRia.DataAccess
{
	public class RadiologyItemReports : RadiologyItem
	{
		public TypedReport[] Reports;
	}
}
