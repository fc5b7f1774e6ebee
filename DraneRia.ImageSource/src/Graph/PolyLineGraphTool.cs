/*
 * Annotates an open polyline from a point sequence copied in at construction. Every point is drawn
 * in white and exported as one DICOM polyline, and at least two points are needed for the tool to
 * be valid.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using DraneRia.ImageSource.Dicom;

namespace DraneRia.ImageSource.Graph
{
    public class PolyLineGraphTool : GraphTool
    {
        public PolyLineGraphTool(ViewerDicomSource image, IEnumerable<Point> points, bool isFinished) : base(image, ToolType.Annotations, isFinished)
        {
            Points.AddRange(points);
        }

        public override bool IsValid => Points.Count > 1;

        public override void Draw(DrawingContext context, Transform transformation)
        {
            DrawLine(context, transformation, Points, Points.Count, Colors.White);
        }

        public override List<DicomAnnotationGraphObject> GetDicomObjects()
        {
            return new List<DicomAnnotationGraphObject>()
            {
                new DicomAnnotationPolyLine { Points = Points.ToArray() }
            };
        }
    }
}
