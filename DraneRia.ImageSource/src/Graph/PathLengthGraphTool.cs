/*
 * Measures the length of a freehand path as the user adds points one at a time, starting from the
 * constructor's point. Each accepted point triggers a full recomputation of the calibrated length
 * and its label, which is drawn and exported at the last point. While the tool is unfinished,
 * every image region is outlined in dotted red, not only Doppler ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DraneRia.ImageSource.Dicom;

namespace DraneRia.ImageSource.Graph
{
    public class PathLengthGraphTool : GraphTool
    {
        private string _distanceText = "";

        public PathLengthGraphTool(ViewerDicomSource image, Point startPoint) : base(image, MeasurementAsAnnotation ? ToolType.Annotations : ToolType.Measurement, false)
        {
            Points.Add(startPoint);
        }

        public bool AddPoint(Point point)
        {
            // A point within 3 units of the previous one is rejected and false is returned,
            // leaving the path and the text unchanged.
            bool res = (Points[Points.Count - 1] - point).Length > 3;
            if (res)
            {
                Points.Add(point);

                //calculate
                var calib = GetCalibration();
                double lengthMm = 0;
                // Each segment scales X and Y by their own spacing before taking the hypotenuse.
                // For example, going from (0,0) to (3,4) with both spacings 1 adds 5, shown as
                // "5.0" followed directly by the unit with no space.
                for (int i = 1; i < Points.Count; i++)
                {
                    lengthMm += Math.Sqrt(Math.Pow((Points[i - 1].X - Points[i].X) * calib.PixelSpacingX, 2) + Math.Pow((Points[i - 1].Y - Points[i].Y) * calib.PixelSpacingY, 2));
                }

                _distanceText = lengthMm.ToString("F1") + calib.Unit;
            }
            return res;
        }

        /// <summary>
        /// A lone start point is not a valid path.
        /// </summary>
        public override bool IsValid => Points.Count > 1;

        public override void Draw(DrawingContext context, Transform transformation)
        {
            if (!IsFinished)
            {
                if (Image.RegionList != null)
                {
                    var vListLines = Image.RegionList;
                    foreach (var value in vListLines)
                    {
                        var pt0 = transformation.Transform(new Point(value.Rect.X, value.Rect.Y));
                        var pt1 = transformation.Transform(new Point(value.Rect.X + value.Rect.Width, value.Rect.Y + value.Rect.Height));
                        context.DrawRectangle(Brushes.Transparent, new Pen(new SolidColorBrush(Colors.Red), 1) { DashStyle = DashStyles.Dot }, new Rect(pt0, pt1));
                    }
                }
            }

            DrawLine(context, transformation, Points, Points.Count, Colors.White);

            DrawText(context, transformation, _distanceText, Points[Points.Count - 1], AlignmentX.Left, AlignmentY.Bottom, Colors.White);
        }

        public override List<DicomAnnotationGraphObject> GetDicomObjects()
        {
            return new List<DicomAnnotationGraphObject>
            {
                new DicomAnnotationPolyLine { Points = Points.ToArray() },
                new DicomAnnotationText { AnchorPoint = Points[Points.Count - 1], AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Bottom, TextValue = _distanceText }
            };
        }
    }
}
