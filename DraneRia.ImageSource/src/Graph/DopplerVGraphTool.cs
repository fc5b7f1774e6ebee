/*
 * Places a cross marker on a pulsed-wave spectral Doppler strip and reads a velocity from its
 * vertical distance to the region baseline, along with a pressure gradient of four times the
 * velocity squared. Points holds five crosshair points (left, right, centre, up, down), and every
 * change to them goes through Calculate so the label text stays current. While the tool is
 * unfinished, PW spectral Doppler regions are outlined as dotted red rectangles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DraneRia.ImageSource.Dicom;

namespace DraneRia.ImageSource.Graph
{
    public class DopplerVGraphTool : GraphTool
    {
        private DicomRegion _region;

        private string _volumeText = "";

        public void SetPoint(Point point)
        {
            // Shifts all five points by the offset from the centre point, so the cross moves
            // rigidly and its centre lands on point.
            var diffX = point.X - Points[2].X;
            var diffY = point.Y - Points[2].Y;

            for (int i = 0; i < Points.Count; i++)
            {
                Points[i] = new Point(Points[i].X + diffX, Points[i].Y + diffY);
            }

            Calculate();
        }

        private void Calculate()
        {
            string unit;
            double multiplierToMeters = 1.0;
            // Centimetre regions are reported in metres: the divisor 100 converts the scaled pixel
            // distance, and any other unit passes through unchanged.
            if (_region.Measurement == "cm")
            {
                unit = "m";
                multiplierToMeters = 100.0;
            }
            else
                unit = _region.Measurement;

            // Example: RefPixelY0 200, LocMinY0 0, centre Y 150 and DeltaY 2 in a cm region give
            // 50*2/100 = 1, shown as V 1.000 m/s and P 4.000 mmHg. Points on the other side of the
            // baseline give negative values, but the text shows the magnitude and squaring drops
            // the sign.
            var velocity = ((_region.RefPixelY0 - Points[2].Y + _region.LocMinY0) * _region.DeltaY) / multiplierToMeters; 
            _volumeText = string.Format("V {0:F3} {1}/s\nP {2:F3} mmHg", Math.Abs(velocity), unit, 4.0 * velocity * velocity);
        }

        public DopplerVGraphTool(ViewerDicomSource image, DicomRegion region, Point startPoint) : base(image, MeasurementAsAnnotation ? ToolType.Annotations : ToolType.Measurement, false)
        {
            _region = region;

            // Arm length is one eightieth of the image height.
            var len = Image.Image.Height / 80d;

            Points.Add(new Point(startPoint.X - len, startPoint.Y));
            Points.Add(new Point(startPoint.X + len, startPoint.Y));
            Points.Add(new Point(startPoint.X, startPoint.Y));
            Points.Add(new Point(startPoint.X, startPoint.Y - len));
            Points.Add(new Point(startPoint.X, startPoint.Y + len));

            Calculate();
        }

        public override bool IsValid => true;

        public override void Draw(DrawingContext context, Transform transformation)
        {
            if (!IsFinished)
            {
                if (Image.RegionList != null)
                {
                    var vListLines = Image.RegionList.Where(t => t.DataType == RegionDataType.PWSpectralDoppler);
                    foreach (var value in vListLines)
                    {
                        var pt0 = transformation.Transform(new Point(value.Rect.X, value.Rect.Y));
                        var pt1 = transformation.Transform(new Point(value.Rect.X + value.Rect.Width, value.Rect.Y + value.Rect.Height));
                        context.DrawRectangle(Brushes.Transparent, new Pen(new SolidColorBrush(Colors.Red), 1) { DashStyle = DashStyles.Dot }, new Rect(pt0, pt1));
                    }
                }
            }

            DrawLine(context, transformation, Points, 5, Colors.White);
            DrawText(context, transformation, _volumeText, new Point(Points[1].X, Points[3].Y), AlignmentX.Left, AlignmentY.Bottom, Colors.White);
        }

        public override List<DicomAnnotationGraphObject> GetDicomObjects()
        {
            return new List<DicomAnnotationGraphObject>
            {
                new DicomAnnotationPolyLine { Points = Points.ToArray() },
                new DicomAnnotationText { AnchorPoint = new Point(Points[1].X, Points[3].Y), AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Bottom, TextValue = _volumeText }
            };
        }
    }
}
