/*
 * Annotates a single point, stored as Points[0]. The cross shape is rebuilt on every draw with
 * arms of image height divided by 80, while the export holds just the point.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using DraneRia.ImageSource.Dicom;

namespace DraneRia.ImageSource.Graph
{
    public class PointGraphTool : GraphTool
    {
        public PointGraphTool(ViewerDicomSource image, Point point, bool isFinished) : base(image, ToolType.Annotations, isFinished)
        {
            Points.Add(point);
        }

        public override bool IsValid => true;

        public override void Draw(DrawingContext context, Transform transformation)
        {
            var len = Image.Image.Height / 80d;

            // The order left, right, centre, up, down lets one five-point polyline draw both arms
            // by passing back through the centre.
            DrawLine(context, transformation, new List<Point>
            {
                new Point(Points[0].X - len, Points[0].Y),
                new Point(Points[0].X + len, Points[0].Y),
                Points[0],
                new Point(Points[0].X, Points[0].Y - len),
                new Point(Points[0].X, Points[0].Y + len),
            }, 5, Colors.White);
        }

        public override List<DicomAnnotationGraphObject> GetDicomObjects()
        {
            return new List<DicomAnnotationGraphObject>
            {
                new DicomAnnotationPoint { Point = Points[0] }
            };
        }
    }
}
