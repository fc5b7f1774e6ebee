using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Numerics;
using DraneRia.Layout.ToolManagment;

namespace DraneRia.Images.Graph
{
    /// <summary>
    /// A spherical region of interest measurement drawn as a circle around a centre point. The
    /// constructor does all the work: it converts the radius to the calibration unit, derives a
    /// pixel radius and a bounding square, computes the figures, builds the label and reports each
    /// value through MeasureEvent. Draw and TransferDicomObjects only reuse the stored corner
    /// points and text.
    /// </summary>
    public class VolumeROIGraphTool : GraphTool
    {
        private float _radius;
        /// <summary>
        /// Holds the radius in pixels, which sets the bounding square around the centre.
        /// </summary>
        public double _drawRadius;
        private double _volume;
        private double _area;
        private string _text;
        public Vector3 PatientPoint { get; private set; }
        public FusionROIData FusionData { get; private set; }

        public Point Center
        {
            get { return Points[0]; }
        }

        public VolumeROIGraphTool(ViewerDicomSource dicom, Point center, float radius, FusionROIData fusionData) : base(dicom, GraphTool.MeasurementAsAnnotation ? ToolType.Annotation : ToolType.Measurement, ToolElementKind.VolumeROITool, true)
        {
            Points.Add(center);
            var calibration = GetCalibration();
            // With a "cm" calibration the radius is divided by 10, for example 15 becomes 1.5, so
            // that it matches the unit printed in the label.
            if ("cm".Equals(calibration.Unit, StringComparison.OrdinalIgnoreCase))
                radius = radius / 10;
            if (dicom.Dicom3DInfo.HasPositions)
                PatientPoint = dicom.Dicom3DInfo.ImageToPatient(center);
            _radius = radius;

            // Dividing by the smaller spacing gives the larger pixel radius. Example: radius 5
            // with spacings 0.5 and 0.8 gives 10 pixels.
            _drawRadius = _radius / Math.Min(calibration.PixelSpacingX, calibration.PixelSpacingY);
            FusionData = fusionData;

            // Points[0] is the centre, Points[1] the top-left corner and Points[2] the
            // bottom-right corner of the circle's square.
            Points.Add(new Point(Points[0].X - _drawRadius, Points[0].Y - _drawRadius));
            Points.Add(new Point(Points[0].X + _drawRadius, Points[0].Y + _drawRadius));

            _volume = Math.PI * _radius * _radius * _radius * 4 / 3;
            // The volume is that of the sphere and the area is that of its central cross-section.
            // Example: r=1.5 gives an area of about 7.1 and a volume of about 14.1.
            _area = Math.PI * _radius * _radius;
            _text = $"Diameter={(_radius * 2).ToString("0.#")}{calibration.Unit}{Environment.NewLine}" +
                    $"Area={_area.ToString("0.#")}{calibration.Unit}2{Environment.NewLine}" +
                    $"Volume={_volume.ToString("0.#")}{calibration.Unit}3";

            if (FusionData != null)
                _text = $"SUV max = {FusionData.Maximum.ToString("0.0000")}, mean = {FusionData.Average.ToString("0.0000")} g/ml{Environment.NewLine}" + _text;
            // Indexes 0 to 2 carry the diameter, area and volume, and indexes 10 and 11 carry the
            // SUV mean and maximum rounded to four places.
            MeasureEvent(MeasureId, 0, _radius * 2, calibration.Unit);
            MeasureEvent(MeasureId, 1, _area, calibration.Unit + "2");
            MeasureEvent(MeasureId, 2, _volume, calibration.Unit + "3");

            if (FusionData != null)
            {
                MeasureEvent(MeasureId, 10, Math.Round(FusionData.Average, 4), "g/ml");
                MeasureEvent(MeasureId, 11, Math.Round(FusionData.Maximum, 4), "g/ml");
            }
        }

        public override bool IsValid => true;

        public override void Draw(DrawingContext context, Transform transformation)
        {
            var penColor = Colors.White;
            DrawEllipse(context, transformation, Points[1], Points[2], penColor);
            // The label is centred horizontally and placed 3 units below the circle's bottom edge.
            DrawText(context, transformation, _text, new Point(Points[1].X + (Points[2].X - Points[1].X) / 2, Points[2].Y + 3), AlignmentX.Center, AlignmentY.Top, penColor);
        }

        public override void TransferDicomObjects(DicomStorage storage)
        {
            storage.AddEllipse(Points[1], Points[2]);
            storage.AddText(Points[1], AlignmentX.Center, AlignmentY.Top, _text);
        }
    }
}
