/*
 * Lets the user draw a calibration segment on an image and labels it with Text along the segment.
 * SetEnd moves the end point while drawing, and Finish stores the midpoint, which Draw uses as the
 * label's centre only once the tool is finished. LineLength gives the Euclidean length between the
 * two endpoints.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using DraneRia.Layout;

namespace DraneRia.Images
{
    public class CalibrationGraphTool : GraphTool
    {
        private Point[] _points;

        public string Text { get; set; }

        public void SetEnd(Point point)
        {
            _points[1] = point;
        }

        public CalibrationGraphTool(ViewerDicomSource image, Point startPoint)
            : base(image, AnnotationGroup.None, ToolType.Measurement, ToolElementKind.None, isFinished: false)
        {
            // Index 0 is the start, 1 the end moved by SetEnd, and 2 the midpoint, which only
            // Finish fills.
            _points = new Point[] { startPoint, startPoint, startPoint };
        }

        public override string Name => null;

        public override void Finish()
        {
            base.Finish();
            _points[2] = new Point(_points[0].X + (_points[1].X - _points[0].X) / 2, _points[0].Y + (_points[1].Y - _points[0].Y) / 2);
        }

        public double LineLength()
        {
            return Math.Sqrt(Math.Pow(_points[0].X - _points[1].X, 2) + Math.Pow(_points[0].Y - _points[1].Y, 2));
        }

        public override bool IsValid
        {
            get
            {
                return (_points[0] - _points[1]).Length > 3;
            }
        }

        public override void Draw(DrawingContext context, Transform transformation)
        {
            DrawLine(context, transformation, _points, 2, Colors.Lime, DashStyles.Solid, KnobsKind.None);

            if (IsFinished)
            {
                // Acos gives 0..180; the two corrections keep the label rotation within -90..90
                // (or 360), so text is never upside down, e.g. end (-10,-10) from (0,0): 135,
                // negated to -135, plus 180 gives 45.
                double angle = 180 / Math.PI * Math.Acos((_points[1].X - _points[0].X) / Math.Sqrt((_points[1].X - _points[0].X) * (_points[1].X - _points[0].X) + (_points[1].Y - _points[0].Y) * (_points[1].Y - _points[0].Y)));
                if (_points[1].Y < _points[0].Y) angle = -angle;
                if (_points[1].X < _points[0].X) angle += 180;

                // The length of the transform's first row is its scale, so dividing the font size
                // by it keeps the label the same size on screen.
                double zoom = Math.Sqrt(transformation.Value.M11 * transformation.Value.M11 + transformation.Value.M12 * transformation.Value.M12);
                FormattedText text = new FormattedText(this.Text,
                    CultureInfo.CurrentCulture, FlowDirection.LeftToRight, DefaultTypeface, DefaultSize / zoom, new SolidColorBrush(Colors.Lime));
                Point pt = this._points[2];
                pt.X -= text.Width / 2;
                pt.Y -= text.Height;
                context.PushTransform(transformation);
                context.PushTransform(new RotateTransform(angle, this._points[2].X, this._points[2].Y));
                // The half opacity applies only to the background rectangle; it is popped before
                // the text is drawn.
                context.PushOpacity(0.5);
                context.DrawRectangle(new SolidColorBrush(Colors.Black), null, new Rect(pt.X, pt.Y, text.Width, text.Height));
                context.Pop();
                context.DrawText(text, pt);
                context.Pop();
                context.Pop();
            }
        }

        public override void TransferDicomObjects(DicomGraphItem container, uint? groupId)
        {
        }
    }
}
