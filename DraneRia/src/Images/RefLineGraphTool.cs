/*
 * Draws a fixed yellow segment, 2 units wide, between two given points. The tool is created
 * already finished and has no name. TransferDicomObjects is empty, so the line is never written to
 * the container.
 */
using System.Windows;
using System.Windows.Media;

namespace DraneRia.Images {
    public class RefLineGraphTool : GraphTool {
        private Point[] _points;

        public RefLineGraphTool(ViewerDicomSource image, Point point0, Point point1) : base(image, AnnotationGroup.None, ToolType.Measurement, Layout.ToolElementKind.None, true) {
            _points = new Point[] { point0, point1 };
        }

        public override string Name => null;

        public override bool IsValid => true;

        public override void Draw(DrawingContext context, Transform transformation) {
            DrawLine(context, transformation, _points, 2, Colors.Yellow, DashStyles.Solid, KnobsKind.None);
        }

        public override void TransferDicomObjects(DicomGraphItem container, uint? groupId) {
        }
    }
}
