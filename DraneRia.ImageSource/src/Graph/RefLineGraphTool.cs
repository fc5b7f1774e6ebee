/*
 * Draws a yellow labelled reference line between two points that Init sets after construction;
 * until then both points sit at the origin. It is always a Measurement tool and exports no DICOM
 * objects.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace DraneRia.ImageSource.Graph
{
    public class RefLineGraphTool : GraphTool
    {
        private string _label = "";

        public void Init(Point point0, Point point1, string label)
        {
            _label = label;
            Points[0] = point0;
            Points[1] = point1;
        }

        public RefLineGraphTool(ViewerDicomSource image) : base(image, ToolType.Measurement, false)
        {
            Points.Add(new Point());
            Points.Add(new Point());
        }

        public override bool IsValid => true;

        public override void Draw(DrawingContext context, Transform transformation)
        {
            DrawLine(context, transformation, Points, 2, Colors.Yellow);
            // The label goes at the smaller of the two X values and the larger of the two Y
            // values, aligned bottom left.
            DrawText(context, transformation, _label, new Point(Points[Points[0].X < Points[1].X ? 0 : 1].X, Points[Points[0].Y < Points[1].Y ? 1 : 0].Y), AlignmentX.Left, AlignmentY.Bottom, Colors.Yellow);
        }

        public override List<Dicom.DicomAnnotationGraphObject> GetDicomObjects()
        {
            return new List<DraneRia.ImageSource.Dicom.DicomAnnotationGraphObject>();
        }
    }
}
