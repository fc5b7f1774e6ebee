/*
 * Measures a time interval on a pulsed-wave spectral Doppler strip by scaling the horizontal pixel
 * distance between a start and an end point by the calibration's X spacing. While drawing, Points
 * holds four points forming a bracket from the region baseline to the start, across to the end,
 * and back to the baseline. Finish replaces them with two five-point cross markers. The
 * constructor, then SetEnd on each drag, then Finish must run in that order, because drawing and
 * export index the points by these layouts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DraneRia.ImageSource.Dicom;

namespace DraneRia.ImageSource.Graph
{
    public class DopplerTGraphTool : GraphTool
    {
        /// <summary>
        /// Region whose RefPixelY0 plus LocMinY0 gives the baseline row that the bracket legs
        /// reach.
        /// </summary>
        private DicomRegion _region;

        private string _distanceText = "";

        /// <summary>
        /// Moves only the X of the two end points, so the bracket stays level. Example: Points[1].X
        /// 100, new X 160, PixelSpacingX 0.5 gives "dt: 30.000" followed by the unit.
        /// </summary>
        public void SetEnd(Point point)
        {
            Points[2] = new Point(point.X, Points[2].Y);
            Points[3] = new Point(point.X, Points[3].Y);

            var calib = GetCalibration();
            _distanceText = string.Format("dt: {0:F3} {1}", Math.Abs(Points[2].X - Points[1].X) * calib.PixelSpacingX, calib.Unit);
        }

        public DopplerTGraphTool(ViewerDicomSource image, DicomRegion region, Point startPoint) : base(image, MeasurementAsAnnotation ? ToolType.Annotations : ToolType.Measurement, false)
        {
            _region = region;

            var pt0 = new Point(0, _region.RefPixelY0 + _region.LocMinY0);
            Points.Add(new Point(startPoint.X, pt0.Y));
            Points.Add(startPoint);
            Points.Add(startPoint);
            Points.Add(new Point(startPoint.X, pt0.Y));
        }

        /// <summary>
        /// Valid once the start and end are more than 3 units apart.
        /// </summary>
        public override bool IsValid => (Points[2] - Points[1]).Length > 3;

        public override void Finish()
        {
            base.Finish();

            // Cross arm length scales with image height; for example, 800 pixels gives 10.
            var len = Image.Image.Height / 80d;

            var point1 = Points[1];
            var point2 = Points[2];

            // Points becomes ten entries: 0 to 4 mark the start and 5 to 9 mark the end, each
            // ordered left, right, centre, up, down.
            Points.Clear();
            for (int i = 0; i < 2; i++)
            {
                Points.Add(new Point(i == 0 ? point1.X - len : point2.X - len, i == 0 ? point1.Y : point2.Y));
                Points.Add(new Point(i == 0 ? point1.X + len : point2.X + len, i == 0 ? point1.Y : point2.Y));
                Points.Add(new Point(i == 0 ? point1.X : point2.X, i == 0 ? point1.Y : point2.Y));
                Points.Add(new Point(i == 0 ? point1.X : point2.X, (i == 0 ? point1.Y : point2.Y) - len));
                Points.Add(new Point(i == 0 ? point1.X : point2.X, (i == 0 ? point1.Y : point2.Y) + len));
            }
        }

        public override void Draw(DrawingContext context, Transform transformation)
        {
            if (!IsFinished)
            {
                if (Image != null && Image.RegionList != null)
                {
                    var vListLines = Image.RegionList.Where(t => t.DataType == RegionDataType.PWSpectralDoppler);
                    foreach (var value in vListLines)
                    {
                        var pt0 = transformation.Transform(new Point(value.Rect.X, value.Rect.Y));
                        var pt1 = transformation.Transform(new Point(value.Rect.X + value.Rect.Width, value.Rect.Y + value.Rect.Height));
                        context.DrawRectangle(Brushes.Transparent, new Pen(new SolidColorBrush(Colors.Red), 1) { DashStyle = DashStyles.Dot }, new Rect(pt0, pt1));
                    }
                }
                DrawLine(context, transformation, Points, Points.Count, Colors.White);
                // The label sits midway along the bracket at baseline height, and its vertical
                // alignment flips with whether the baseline Y is greater than the start Y.
                DrawText(context, transformation, _distanceText, new Point(Points[0].X + (Points[3].X - Points[0].X)/2, Points[0].Y), AlignmentX.Center, Points[0].Y > Points[1].Y ? AlignmentY.Bottom : AlignmentY.Top, Colors.White);
            }
            else
            {
                DrawLine(context, transformation, Points, 5, Colors.White);
                DrawLine(context, transformation, new List<Point>() { Points[5], Points[6], Points[7], Points[8], Points[9] }, 5, Colors.White);

                // Points[0].X is the start minus len and Points[6].X is the end plus len, so their
                // midpoint equals the midpoint of the two marker centres.
                DrawText(context, transformation, _distanceText, new Point(Points[0].X + (Points[6].X - Points[0].X) / 2, Points[0].Y), AlignmentX.Center, AlignmentY.Center, Colors.White);
            }
        }

        /// <summary>
        /// Indexes up to Points[9], so it relies on Finish having built the ten-point layout.
        /// </summary>
        public override List<DicomAnnotationGraphObject> GetDicomObjects()
        {
            return new List<DicomAnnotationGraphObject>
            {
                new DicomAnnotationPolyLine { Points = new[] { Points[0], Points[1], Points[2], Points[3], Points[4] } },
                new DicomAnnotationPolyLine { Points = new[] { Points[5], Points[6], Points[7], Points[8], Points[9] } },
                new DicomAnnotationText { AnchorPoint = new Point(Points[0].X + (Points[6].X - Points[0].X) / 2, Points[0].Y), AlignmentX = AlignmentX.Center, AlignmentY = AlignmentY.Center, TextValue = _distanceText }
            };
        }
    }
}
