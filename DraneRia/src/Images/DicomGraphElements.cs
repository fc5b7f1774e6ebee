using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DraneRia.Images
{
    /// <summary>
    /// Holds a label and description; DicomAnnotations.Groups maps uint keys to these, the same key
    /// type an element's GroupId holds.
    /// </summary>
    public class DicomGraphGroup
    {
        public string Label;
        public string Description;
    }

    public abstract class DicomGraphElement
    {
        public uint? GroupId;

        /// <summary>
        /// Both subclasses here return null when their data is too short or the text is empty, so
        /// callers must check the result for null.
        /// </summary>
        public abstract GraphTool CreateGraphTool(ViewerDicomImage dicom);
    }

    /// <summary>
    /// Graphical Objects contain the graphical data and extracting such data from the structure is straight forward:
    /// </summary>
    public class DicomGraphObject : DicomGraphElement
    {
        /// <summary>
        /// Flat array of alternating x and y coordinates; an odd trailing value is dropped when
        /// pairs are built.
        /// </summary>
        public float[] Points; //  GraphicData
        public DicomGraphType Type; //  GraphicType
        public Boolean Filled; // GraphicFilled
        public string Units; //GraphicUnits

        public override GraphTool CreateGraphTool(ViewerDicomImage dicom)
        {
            // Any type not listed, or a listed type with too few floats, falls through to the
            // final null.
            switch(Type)
            {
                case DicomGraphType.POINT:
                    // Needs at least one x,y pair.
                    if (Points.Length > 1)
                        return new PointGraphTool(dicom, new Point(Points[0], Points[1]), true);
                    break;
                case DicomGraphType.POLYLINE:
                case DicomGraphType.INTERPOLATED:
                    // Needs at least two points (four floats).
                    if (Points.Length > 3)
                    {
                        Point[] p = new Point[Points.Length / 2];
                        for (int j = 0; j < p.Length; ++j)
                            p[j] = new Point(Points[j * 2], Points[j * 2 + 1]);
                        return new PolyLineGraphTool(dicom, p, true);
                    }
                    break;
                case DicomGraphType.CIRCLE:
                    if (Points.Length > 3)
                    {
                        // d is half the distance between the two given points. For (0,0) and (6,8)
                        // the distance is 10, so d is 5 and the four points are (0,5), (6,5),
                        // (5,0) and (5,8).
                        double d = Math.Sqrt((Points[2] - Points[0]) * (Points[2] - Points[0]) + (Points[3] - Points[1]) * (Points[3] - Points[1])) / 2;
                        return new EllipseGraphTool(dicom, new Point(Points[0], Points[1] + d), new Point(Points[2], Points[1] + d), new Point(Points[0] + d, Points[1]), new Point(Points[0] + d, Points[3]));
                    }
                    break;
                case DicomGraphType.ELLIPSE:
                    if (Points.Length > 3)
                    {
                        // With eight or more floats, the four axis endpoints are taken directly
                        // from the data.
                        if (Points.Length > 7)
                            return new EllipseGraphTool(dicom, new Point(Points[0], Points[1]), new Point(Points[2], Points[3]), new Point(Points[4], Points[5]), new Point(Points[6], Points[7]));
                        else
                        {
                            // With four to seven floats, the two pairs are treated as opposite
                            // corners of a box. For (0,0) and (10,4), dx is 5 and dy is 2, giving
                            // the points (0,2), (10,2), (5,0) and (5,4).
                            double dx = Math.Abs(Points[2] - Points[0]) / 2f;
                            double dy = Math.Abs(Points[3] - Points[1]) / 2f;
                            return new EllipseGraphTool(dicom, new Point(Points[0], Points[1] + dy), new Point(Points[2], Points[1] + dy), new Point(Points[0] + dx, Points[1]), new Point(Points[0] + dx, Points[3]));
                        }
                    }
                    break;
            };
            return null;
        }
    }

    public class DicomGraphText : DicomGraphElement
    {
        public string Text;
        public float[] BB; // At most 4 floats [left; top; right; bottom]
        public string AlignBB; // At most one of: [LEFT; RIGHT; CENTER]
        public string UnitsBB; // TextObjectsBoundedUnits at most one of: PIXEL; DISPLAY
        public float[] AP; // At most 2 floats [x; y]
        public Boolean VisibleAP;
        public string UnitsAP; // TextObjectsAnchorPointUnits at most one of: PIXEL; DISPLAY

        public override GraphTool CreateGraphTool(ViewerDicomImage dicom)
        {
            // Text with no content produces no tool.
            if (string.IsNullOrEmpty(Text))
                return null;
            System.Windows.Media.AlignmentX align;
            // The match ignores case, and the return value is not checked. When AlignBB is null or
            // matches no name, align keeps its default value, Left.
            Enum.TryParse(AlignBB, true, out align);
            // The anchor is used only when two floats exist, and the box only when four exist.
            // Width and height are absolute differences, so BB [10,20,4,30] gives
            // Rect(10,20,6,10).
            return new TextGraphTool(dicom, Text, null,
                AP != null && AP.Length > 1 ? new Point(AP[0], AP[1]) : (Point?)null,
                VisibleAP,
                BB != null && BB.Length > 3? new System.Windows.Rect(BB[0],BB[1],Math.Abs(BB[2]-BB[0]), Math.Abs(BB[3]-BB[1])):(System.Windows.Rect?)null,
                align);
         }
    }

    public class DicomGraphReference
    {
        public string ClassUid;
        public string InstanceUid;
        public int FrameNumber;

        public int Columns;
        public int Rows;
        public bool IsPixelAspect;
        public float[] PixelParams;
    }

    public class DicomGraphItem
    {
        public string Layer;

        public List<DicomGraphReference> Images;
        /// <summary>
        /// Drawable elements in this item; each one builds its own tool through CreateGraphTool.
        /// </summary>
        public List<DicomGraphElement> Elements;
    }

    public class DicomAnnotations
    {
        public string SopInstanceUid;
        public string SeriesUid;
        public DateTime? CreationDate;
        public string CreatorName;
        public string ContentLabel;
        public string ContentDescription;

        public List<DicomGraphLayer> Layers;
        /// <summary>
        /// Keyed by the same uint type that DicomGraphElement.GroupId uses.
        /// </summary>
        public Dictionary<uint, DicomGraphGroup> Groups;
        public List<DicomGraphItem> Items;

    }
}
