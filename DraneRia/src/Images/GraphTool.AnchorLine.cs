/*
 * A two-point guide line, drawn in the shared static Color and Style with a knob at its start; the
 * first point stays where it was created while SetEnd moves the second.
 */
using System.Windows;
using System.Windows.Media;

using DraneRia.Layout;

namespace DraneRia.Images
{
    public class AnchorLineGraphTool : GraphTool
    {
        /// <summary>
        /// Color and Style are public static fields, so reassigning either changes every instance
        /// at its next Draw.
        /// </summary>
        public static Color Color = new Color { A = 255, R = 51, G = 176, B = 222 };
        public static DashStyle Style = DashStyles.Dot;

        private Point[] _points;

        public AnchorLineGraphTool(ViewerDicomSource image, Point point0, Point point1)
            : base(image, AnnotationGroup.None, ToolType.Measurement, ToolElementKind.None, true)
        {
            _points = new Point[] { point0, point1 };
        }

        public override string Name { get { return null; } }

        public void SetEnd(Point point)
        {
            // Only index 1 changes; point0 keeps its original position.
            _points[1] = point;
        }

        public override bool IsValid
        {
            get { return true; }
        }

        public override void Draw(DrawingContext context, Transform transformation)
        {
            DrawLine(context, transformation, _points, 2, Color, Style, KnobsKind.Start);
        }

        public override void TransferDicomObjects(DicomGraphItem container, uint? groupId)
        {
        }
    }
}
