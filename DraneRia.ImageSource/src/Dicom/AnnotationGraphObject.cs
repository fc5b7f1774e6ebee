/*
 * Plain data classes for annotations in image pixel coordinates: text with an anchor and
 * alignment, an ellipse given by its corner box, a polyline and a single point. All of them derive
 * from one empty base so they can share a list.
 */
using System.Windows;
using System.Windows.Media;

namespace DraneRia.ImageSource.Dicom
{
    public class DicomAnnotationGraphObject
    {
    }

    public class DicomAnnotationText : DicomAnnotationGraphObject
    {
        public string TextValue;
        public Point AnchorPoint;
        public AlignmentX AlignmentX;
        public AlignmentY AlignmentY;
    }

    public class DicomAnnotationEllipse : DicomAnnotationGraphObject
    {
        public Point TopLeft;
        public Point BottomRight;
    }

    public class DicomAnnotationPolyLine : DicomAnnotationGraphObject
    {
        public Point[] Points;
    }

    public class DicomAnnotationPoint : DicomAnnotationGraphObject
    {
        public Point Point;
    }
}
