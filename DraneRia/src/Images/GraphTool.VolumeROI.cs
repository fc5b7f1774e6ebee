/*
 * Places a fixed-size circular region of interest around a point and labels it with the diameter,
 * the circle area and the sphere volume. When ROIData is supplied with a Maximum that is not NaN,
 * the label also shows the maximum and mean. The constructor computes every value once and reports
 * each through MeasureEvent; Draw then paints the circle and label, and TransferDicomObjects
 * exports them as an ellipse and a text.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Media;

using DraneRia.Layout;

namespace DraneRia.Images
{
    /// <summary>
    /// Region statistics supplied by the caller; a NaN Maximum leaves out the statistics line.
    /// </summary>
    public class ROIData
    {
        public bool IsSolid;
        public bool IsFusion;
        public double Average;
        public double Maximum;
    }

    public class VolumeROIGraphTool : GraphTool
    {
        private Point[] _points;
        private TextGraphTool _text;
        private float _radius;
        public double _drawRadius;
        private double _volume, _area;

        /// <summary>
        /// Patient-space position of the center; it keeps its default value when the image has no
        /// position data.
        /// </summary>
        public Vector3 PatientPoint { get; private set; }

        public ROIData Data { get; private set; }

        public Point Center { get { return _points[0]; } }

        public VolumeROIGraphTool(ViewerDicomSource dicom, Point center, float radius, ROIData data)
            : base(dicom, AnnotationGroup.None, ToolType.Measurement, ToolElementKind.VolumeROITool, true)
        {
            // Value label: the image's rescale type, otherwise SUV for fusion data, HU for CT, and
            // US for anything else.
            string type = Image.Info.RescaleType;
            if (string.IsNullOrEmpty(type))
            {
                if (data != null && data.IsFusion)
                {
                    type = "SUV";
                }
                else if (Image.Info.Modality == "CT")
                {
                    type = "HU";
                }
                else
                {
                    type = "US";
                }
            }

            CalibrationParams param = Image.GetCalibration(center);
            if (Image.Dicom3DInfo.HasPositions)
            {
                PatientPoint = Image.Dicom3DInfo.ImageToPatient(center);
            }

            _radius = radius;
            // The radius is in calibrated units; dividing by the smaller pixel spacing converts it
            // to pixels. E.g. radius 10 with spacings 0.5 and 0.8 draws 20 pixels.
            _drawRadius = _radius / Math.Min(param.PixelSpacingX, param.PixelSpacingY);
            // [0] is the center; [1] and [2] are the top-left and bottom-right corners of the
            // bounding square.
            _points = new Point[] { center, new Point(center.X - _drawRadius, center.Y - _drawRadius), new Point(center.X + _drawRadius, center.Y + _drawRadius) };
            Data = data;

            // Sphere volume and circle area from the radius: r = 3 gives an area of 28.3 and a
            // volume of 113.1.
            _volume = Math.PI * _radius * _radius * _radius * 4 / 3;
            _area = Math.PI * _radius * _radius;

            string txt = "Diameter=" + (2 * _radius).ToString("0.#") + param.Unit + Environment.NewLine +
                "Area=" + _area.ToString("0.#") + param.Unit + "2" + Environment.NewLine + 
                "Volume=" + _volume.ToString("0.#") + param.Unit + "3";

            if (Data != null && !double.IsNaN(data.Maximum))
            {
                txt = type + " max = " + Data.Maximum.ToString("0.0000") + ", mean = " + Data.Average.ToString("0.0000") + 
                    (Data.IsFusion ? " g/ml" : string.Empty) + Environment.NewLine + txt;
                // Indexes 10 and 11 carry the mean and maximum; indexes 0 to 2 carry the diameter,
                // area and volume, which are not rounded.
                MeasureEvent(MeasureId, 10, Math.Round(Data.Average, 4), type);
                MeasureEvent(MeasureId, 11, Math.Round(Data.Maximum, 4), type);
            }
            MeasureEvent(MeasureId, 0, 2 * _radius, param.Unit);
            MeasureEvent(MeasureId, 1, _area, param.Unit + "2");
            MeasureEvent(MeasureId, 2, _volume, param.Unit + "3");

            // The label is anchored 3 units below the circle's bottom at its horizontal center,
            // with the text point 0.001 lower so the leader stays hidden.
            Point point = new Point(_points[1].X + (_points[2].X - _points[1].X) / 2, _points[2].Y + 3);
            _text = new TextGraphTool(Image, txt, this, point, new Point(point.X, point.Y + 0.001), AlignmentX.Center);
        }

        public override string Name { get { return null; } }

        public override bool IsValid
        {
            get { return true; }
        }

        public override void Draw(DrawingContext context, Transform transformation)
        {
            DrawEllipse(context, transformation, _points[1], _points[2], LineColor);

            _text.Draw(context, transformation);
        }

        public override void TransferDicomObjects(DicomGraphItem container, uint? groupId)
        {
            // r is half the bounding-box width.
            double r = (_points[2].X - _points[1].X) / 2;
            Point top = new Point(_points[1].X, _points[1].Y + r);
            Point bot = new Point(_points[2].X, _points[1].Y + r);
            Point right = new Point(_points[1].X + r, _points[1].Y);
            Point left = new Point(_points[1].X + r, _points[2].Y);

            // The pair spanning the longer distance is passed first; on a tie, the right/left pair
            // leads.
            if ((top - bot).Length > (right - left).Length)
            {
                DicomStorage.AppendEllipse(container, top, bot, right, left, groupId);
            }
            else
            {
                DicomStorage.AppendEllipse(container, right, left, top, bot, groupId);
            }

            _text.TransferDicomObjects(container, groupId);
        }
    }
}
