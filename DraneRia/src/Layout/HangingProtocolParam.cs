/*
 * Pairs a hanging protocol layout with a tile control in two public fields, with no behaviour.
 */
namespace DraneRia.Layout
{
	public class HangingProtocolParam
	{
		public HangingProtocolLayout Layout;
		public TileControl Control;
	}
}
