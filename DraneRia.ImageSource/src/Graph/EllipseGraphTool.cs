/*
 * Annotates an ellipse given by its bounding-box corners, kept as Points[0] (top left) and
 * Points[1] (bottom right). SetRightBottom moves the second corner during a drag, and the same two
 * corners are drawn and exported as a DICOM ellipse.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using DraneRia.ImageSource.Dicom;

namespace DraneRia.ImageSource.Graph
{
    public class EllipseGraphTool : GraphTool
    {
        public EllipseGraphTool(ViewerDicomSource image, Point topLeft, Point bottomRight, bool isFinished) : base(image, ToolType.Annotations, isFinished)
        {
            Points.Add(topLeft);
            Points.Add(bottomRight);
        }

        public void SetRightBottom(Point point)
        {
            Points[1] = point;
        }

        /// <summary>
        /// Rejects boxes whose corners are 3 units apart or closer.
        /// </summary>
        public override bool IsValid => (Points[1] - Points[0]).Length > 3;

        public override void Draw(DrawingContext context, Transform transformation)
        {
            DrawEllipse(context, transformation, Points[0], Points[1], Colors.White);
        }

        public override List<DicomAnnotationGraphObject> GetDicomObjects()
        {
            return new List<DicomAnnotationGraphObject>
            {
                new DicomAnnotationEllipse { TopLeft = Points[0], BottomRight = Points[1] }
            };
        }
    }
}
