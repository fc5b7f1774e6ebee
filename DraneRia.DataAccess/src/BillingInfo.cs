/*
 * Holds billing data as one grid string and an array of panel strings.
 */
namespace DraneRia.DataAccess
{
	public class BillingInfo
	{
		public string GridInfo;
		public string[] PanelInfo;
	}
}
