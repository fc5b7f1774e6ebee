/*
 * Plain data holder with two public strings, Label and Description.
 */
namespace DraneRia.Images
{
	public class GraphGroupInfo
	{
		public string Label;
		public string Description;
	}
}
