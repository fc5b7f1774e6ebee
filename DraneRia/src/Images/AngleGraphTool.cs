/*
 * Builds, edits, draws and stores a three-point angle: the end of the first arm, the vertex and
 * the end of the second arm, plus a label at the vertex. SetMiddle places the vertex and creates
 * the label. SetEnd then places the second arm, sets SecondLine and computes the angle. Once
 * finished, Hover picks the label, a knob or an arm, and MoveSelection moves it.
 * TransferDicomObjects writes one three-point polyline and the label, and Parse reads them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DraneRia.Images;
using DraneRia.Layout;

namespace DraneRia.Images
{
    public class AngleGraphTool : GraphTool
    {
        /// <summary>
        /// Slot 0 ends the first arm, slot 1 is the vertex and slot 2 ends the second arm.
        /// </summary>
        private Point[] _points;
        /// <summary>
        /// This stays null until SetMiddle or Parse creates it, which is why Draw tests it.
        /// </summary>
        private TextGraphTool _text;
        private bool _selectedBody;
        /// <summary>
        /// This is the one-based slot of the hovered knob, and 0 means none.
        /// </summary>
        private int _selectedPoint;
        /// <summary>
        /// This sets how many points Draw joins and which arm IsValid measures.
        /// </summary>
        public bool SecondLine { get; private set; }

        public AngleGraphTool(ViewerDicomSource image, Point startPoint)
            : base(image, AnnotationGroup.Angle, ToolType.Measurement, ToolElementKind.AngleTool, false)
        {
            this.SecondLine = false;
            _points = new Point[] { startPoint, startPoint, startPoint };
        }

        public override string Name
        {
            get { return "Angle"; }
        }

        /// <summary>
        /// Computes the angle at the vertex, from 0 to 180 degrees, as the arccosine of the
        /// normalized dot product of the arms. Example: (10,0), (0,0) and (0,10) give 90.0°. A
        /// zero-length arm gives NaN, which empties the label.
        /// </summary>
        private void Calculate()
        {
            double x1 = _points[0].X - _points[1].X;
            double y1 = _points[0].Y - _points[1].Y;
            double x2 = _points[2].X - _points[1].X;
            double y2 = _points[2].Y - _points[1].Y;
            double angle = (Math.Acos((x1 * x2 + y1 * y2) / (Math.Sqrt(x1 * x1 + y1 * y1) * Math.Sqrt(x2 * x2 + y2 * y2))) * 180 / Math.PI);

            MeasureEvent(this.MeasureId, 0, Math.Round(angle, 1), "°");

            _text.Text = double.IsNaN(angle) ? string.Empty : string.Format("{0:F1}°", angle);
        }

        /// <summary>
        /// Must run before SetEnd, whose Calculate writes to this label; calling it again replaces
        /// the label.
        /// </summary>
        public void SetMiddle(Point point)
        {
            _points[1] = point;
            _text = new TextGraphTool(this.Image, string.Empty, this, point, point);
        }
        public void SetEnd(Point point)
        {
            this.SecondLine = true;
            _points[2] = point;
            this.Calculate();
            // Anchors the label at the vertex, nudged 0.001 opposite the first arm's vertical
            // direction, and right-aligns it when the second arm heads right.
            _text.UpdatePosition(
                _points[1],
                new Point(_points[1].X, _points[1].Y + 0.001 * (_points[0].Y > _points[1].Y ? -1 : 1)),
                _points[2].X > _points[1].X ? AlignmentX.Right : AlignmentX.Left);
        }

        public override bool IsValid
        {
            // Before SecondLine, slot 2 still equals the start point, so both branches check that
            // the first arm exceeds 3 units.
            get { return (this.SecondLine ? (_points[0] - _points[1]) : (_points[1] - _points[2])).Length > 3.0; }
        }

        public override void Draw(DrawingContext context, Transform transformation)
        {
            // Only the first two points are joined until the second arm exists.
            this.DrawLine(context, transformation, _points, this.SecondLine ? 3 : 2, _selectedBody ? SelectColor : LineColor, DashStyles.Solid, KnobsKind.All);

            if (_text != null)
                _text.Draw(context, transformation);

            if (_selectedPoint > 0)
            {
                DrawSelectedPoint(context, transformation, _points[_selectedPoint - 1]);
            }
        }
        public override GraphTool GetSelection()
        {
            return (_selectedBody || _selectedPoint > 0) ? this : _text.GetSelection();
        }

        public override bool ResetSelection()
        {
            bool found = _selectedBody || _selectedPoint > 0;
            if (found)
            {
                _selectedBody = false;
                _selectedPoint = 0;
            }
            return found || _text.ResetSelection();
        }

        public override void MoveSelection(Vector shift)
        {
            if (_selectedPoint > 0)
            {
                _points[_selectedPoint - 1] += shift;
                // A single point can change the angle, while a body move cannot.
                this.Calculate();
            }
            else if (_selectedBody)
            {
                for (int i = 0; i < _points.Length; i++)
                {
                    _points[i] += shift;
                }
            }
            // The label sits on the vertex, so it follows only a body move or a drag of slot 1.
            if (_selectedBody || _selectedPoint == 2)
                _text.MoveAnchor(shift);
        }

        public override bool Hover(Transform transformation, Point mousePoint)
        {
            if (this.IsFinished)
            {
                if (_text.Hover(transformation, mousePoint))
                    return true;

                _selectedPoint = 0;
                _selectedBody = false;
                for (int i = 0; i < _points.Length; i++)
                {
                    if (PointHovered(transformation, _points[i], mousePoint))
                    {
                        _selectedPoint = i + 1;
                        return true;
                    }
                }

                // The arms are tested as slot 0 to 1, then slot 1 to 2.
                for (int i = 1; i < _points.Length; i++)
                {
                    if (LineHovered(transformation, _points[i - 1], _points[i], mousePoint))
                    {
                        _selectedBody = true;
                        return true;
                    }
                }
            }

            return false;
        }

        public override void TransferDicomObjects(DicomGraphItem container, uint? groupId)
        {
            DicomStorage.AppendPolyLine(container, _points, groupId);
            _text.TransferDicomObjects(container, groupId);
        }

        public static GraphTool Parse(ViewerDicomImage dicom, List<DicomGraphElement> elements)
        {
            // Accepts exactly one polyline with six coordinates and one text, and returns null for
            // anything else.
            if (elements.Count == 2)
            {
                DicomGraphObject polyLine = elements.FirstOrDefault(t => t is DicomGraphObject) as DicomGraphObject;
                if (polyLine != null && polyLine.Points.Length == 6)
                {
                    DicomGraphText text = elements.FirstOrDefault(t => t is DicomGraphText) as DicomGraphText;
                    if (text != null)
                    {
                        var result = new AngleGraphTool(dicom, new Point(polyLine.Points[0], polyLine.Points[1]));
                        result._text = text.CreateGraphTool(dicom) as TextGraphTool;
                        result._text.Parent = result;
                        result._points[1] = new Point(polyLine.Points[2], polyLine.Points[3]);
                        result._points[2] = new Point(polyLine.Points[4], polyLine.Points[5]);
                        result.SecondLine = true;
                        result.Finish();
                        return result;
                    }
                }
            }
            return null;
        }
    }
}
