/*
 * Plain data holder for one text label: string, optional anchor and bounds, alignment, leader-line
 * flag.
 */
using System.Windows;
using System.Windows.Media;

namespace DraneRia.Images
{
	public class DVPSTextInfo
	{
		public Point? AnchorPoint;
		public string Text;
		public AlignmentX AlignmentX;
		public Rect? Bounds;
		public bool IsAnchorVisible;
	}
}
