/*
 * Measures the angle between a user-drawn arm and a base line. It also draws the base line, a
 * perpendicular to it and a parallel to it through the vertex, each clipped to an inset region or
 * image rectangle. Step drives construction: NextStep advances it and SetEnd moves the point for
 * the current step. The base line is fixed when step 2 begins, the vertex when step 3 begins, and
 * step 4 finishes the tool. All geometry lives in _points, whose pairs UpdateBaseLine and
 * SetPerpendicular recompute and which Calculate, Draw, Hover and TransferDicomObjects read. Parse
 * restores a finished tool from four stored two-point lines and a text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Media;

using DraneRia.Layout;

namespace DraneRia.Images
{
    public class SharpAngleGraphTool : GraphTool
    {
        /// <summary>
        /// Clip rectangle for the extended lines: the region under the first point, or else the
        /// whole image, inset by _dsize on every side.
        /// </summary>
        private Rect _drawRect;
        private int _dsize;
        /// <summary>
        /// [0],[1] base line as clicked; [2] vertex; [3] end of the measured arm; [4],[5] base line
        /// extended to _drawRect; [6],[7] perpendicular through [2], with [6] the upper end;
        /// [8],[9] parallel to the base through [2].
        /// </summary>
        private Point[] _points;
        private TextGraphTool _text;

        private bool _selectedBody;
        private int _selectedPoint;

        public SharpAngleGraphTool(ViewerDicomSource image, Point startPoint)
            : base(image, AnnotationGroup.SharpAngle, ToolType.Measurement, ToolElementKind.SharpAngleTool, false)
        {
            _points = new Point[] { startPoint, startPoint, startPoint, startPoint, 
                startPoint, startPoint, startPoint, startPoint, startPoint, startPoint, startPoint, startPoint };
            // Step is also the index SetEnd writes: 1 moves the base end, 2 the vertex, 3 the arm
            // end.
            Step = 1;

            DicomRegion region = Image.RegionList != null ? Image.RegionList.GetPointRegion(_points[0].X, _points[0].Y) : null;
            // E.g. an image 600 pixels high gives a 4-pixel inset.
            _dsize = Image.Height / 150;
            _drawRect = (region != null) ?
                new Rect(region.Rect.X + _dsize, region.Rect.Y + _dsize, region.Rect.Width - 2 * _dsize, region.Rect.Height - 2 * _dsize) : 
                new Rect(_dsize, _dsize, Image.Width - 2 * _dsize, Image.Height - 2 * _dsize);
        }

        public override string Name { get { return "Sharp Angle"; } }

        public int Step { get; private set; }

        private Point GetEndPoint(double x, double k, double b)
        {
            // Evaluates y = kx + b at the given x. If y falls above or below _drawRect, y is
            // clamped to that edge and x is solved from it. Example: k = 2, b = 0 and x = 200,
            // with the rect spanning y 0 to 100, give (50, 100). Callers use this only for sloped
            // lines, so k is never 0 here.
            double y = k * x + b;
            if(y < _drawRect.Top)
            {
                y = _drawRect.Top;
                x = (y - b) / k;
            }
            else if(y > _drawRect.Bottom)
            {
                y = _drawRect.Bottom;
                x = (y - b) / k;
            }

            return new Point(x, y);
        }

        private void ChangePoints(int p0, int p1)
        {
            Point p = _points[p0];
            _points[p0] = _points[p1];
            _points[p1] = p;
        }

        private void SetPerpendicular()
        {
            // Horizontal and vertical base lines are handled separately because the slope or its
            // negative reciprocal would be infinite.
            if (_points[0].Y == _points[1].Y)
            {
                _points[6] = new Point(_points[2].X, _drawRect.Top);
                _points[7] = new Point(_points[2].X, _drawRect.Bottom);
                _points[8] = new Point(_drawRect.Left, _points[2].Y);
                _points[9] = new Point(_drawRect.Right, _points[2].Y);
                return;
            }
            if (_points[0].X == _points[1].X)
            {
                _points[6] = new Point(_drawRect.Left, _points[2].Y);
                _points[7] = new Point(_drawRect.Right, _points[2].Y);
                _points[8] = new Point(_points[2].X, _drawRect.Top);
                _points[9] = new Point(_points[2].X, _drawRect.Bottom);
                return;
            }

            // Perpendicular through the vertex, using the negative reciprocal slope; the ends are
            // then ordered so that [6] has the smaller Y.
            double k = -1 / ((_points[1].Y - _points[0].Y) / (_points[1].X - _points[0].X));
            double b = _points[2].Y - k * _points[2].X;
            _points[6] = GetEndPoint(_drawRect.Left, k, b);
            _points[7] = GetEndPoint(_drawRect.Right, k, b);
            if (_points[6].Y > _points[7].Y)
            {
                ChangePoints(6, 7);
            }

            // Parallel through the vertex: [8] at the left edge and [9] at the right, which gives
            // Calculate a reference direction pointing right.
            k = (_points[1].Y - _points[0].Y) / (_points[1].X - _points[0].X);
            b = _points[2].Y - k * _points[2].X;
            _points[8] = GetEndPoint(_drawRect.Left, k, b);
            _points[9] = GetEndPoint(_drawRect.Right, k, b);
        }

        public void NextStep(Point point)
        {
            // Swaps the base points so that [0] lies left of the click, or above it when the X
            // values are equal.
            if ((Step == 1 && _points[0].X > point.X) || (_points[0].X == point.X && _points[0].Y > point.Y))
            {
                ChangePoints(0, 1);
            }
            Step++;
            if (Step == 3)
            {
                // The label and the perpendicular and parallel lines must exist before SetEnd
                // below, because at step 3 it calls Calculate, which reads [9], and
                // _text.UpdatePosition.
                _text = new TextGraphTool(Image, string.Empty, this, _points[0], _points[0], AlignmentX.Left);
                SetPerpendicular();
            }
            else if (Step == 4)
            {
                Finish();
            }
            SetEnd(point);
        }

        private bool IsLeft()
        {
            if (_points[0].X == _points[1].X)
            {
                // Reports which half of the image holds the base line's midpoint, by X, or by Y
                // for a vertical line, so Calculate can choose between the angle and its
                // supplement. E.g. width 512 and midpoint X 100 count as left.
                return _points[0].Y + (_points[1].Y - _points[0].Y) / 2 < Image.Height / 2;
            }
            return _points[0].X + (_points[1].X - _points[0].X) / 2 < Image.Width / 2;
        }

        private void UpdateBaseLine()
        {
            if (_points[0].Y == _points[1].Y)
            {
                _points[4] = new Point(_drawRect.Left, _points[0].Y);
                _points[5] = new Point(_drawRect.Right, _points[0].Y);
                return;
            }
            if (_points[0].X == _points[1].X)
            {
                _points[4] = new Point(_points[0].X, _drawRect.Top);
                _points[5] = new Point(_points[0].X, _drawRect.Bottom);
                return;
            }

            double k = (_points[1].Y - _points[0].Y) / (_points[1].X - _points[0].X);
            // b is the y-intercept of the line through [0] and [1], written as (x1*y0 - x0*y1) /
            // (x1 - x0).
            double b = (_points[1].X * _points[0].Y - _points[0].X * _points[1].Y) / (_points[1].X - _points[0].X);
            _points[4] = GetEndPoint(_drawRect.Left, k, b);
            _points[5] = GetEndPoint(_drawRect.Right, k, b);
        }

        private void Calculate()
        {
            Point vector0 = new Point(_points[3].X - _points[2].X, _points[3].Y - _points[2].Y);
            Point vector1 = new Point(_points[9].X - _points[2].X, _points[9].Y - _points[2].Y);
            // Angle at the vertex between the arm [2]->[3] and the parallel direction [2]->[9],
            // from the dot product divided by the product of lengths, in degrees. E.g. an arm
            // vector (0,-1) against (1,0) gives acos(0) = 90.
            double angle = Math.Acos((vector0.X * vector1.X + vector0.Y * vector1.Y) / 
                (Math.Sqrt(vector0.X * vector0.X + vector0.Y * vector0.Y) * Math.Sqrt(vector1.X * vector1.X + vector1.Y * vector1.Y))) * 180 / Math.PI;
            // On the right half the supplement is reported, so a raw 30 becomes 150.
            angle = IsLeft() ? angle : 180 - angle;
            MeasureEvent(MeasureId, 0, Math.Round(angle, 1), "°");
            // If [3] coincides with [2], the division gives NaN, which blanks the label;
            // MeasureEvent still receives the NaN.
            _text.Text = double.IsNaN(angle) ? "" : string.Format("{0:F1}°", angle);
        }

        public void SetEnd(Point point)
        {
            if (IsFinished)
            {
                return;
            }

            // At step 2 the vertex moves without recalculation, because the perpendicular and
            // parallel are built only when NextStep reaches step 3.
            _points[Step] = point;
            if (Step == 1)
            {
                UpdateBaseLine();
            }
            else if(Step > 2)
            {
                Calculate();
                // The label's anchor and text point both sit at the vertex, aligned Left when the
                // vertex is right of [3] and Right otherwise.
                _text.UpdatePosition(_points[2], _points[2], _points[2].X > _points[3].X ? AlignmentX.Left : AlignmentX.Right);
            }
        }

        public override bool IsValid
        {
            get { return (_points[0] - _points[1]).Length > 3; }
        }

        public override void Draw(DrawingContext context, Transform transformation)
        {
            // Pairs are drawn from the parallel (i = 3) down to the arm (i = 0), so the arm and
            // its start knob are painted last. Before step 3, only the extended base line (i = 1)
            // is shown.
            for (int i = 3; i >= 0; --i)
            {
                if (i == 1 || Step > 2)
                {
                    DrawLine(context, transformation, new Point[] { _points[2 * i + 2], _points[2 * i + 3] }, 2,
                        _selectedBody ? SelectColor : LineColor, DashStyles.Solid, i == 0 ? KnobsKind.Start : KnobsKind.None);
                }
            }

            if (!IsFinished && Step < 2)
            {
                // Before the base line is fixed, [0] alone is drawn as a marker in BuildColor.
                DrawLine(context, transformation, new Point[] { _points[0] }, 1, BuildColor, DashStyles.Solid, KnobsKind.Ends);
            }

            if (Step > 2)
            {
                _text.Draw(context, transformation);
            }

            if (_selectedPoint > 0)
            {
                DrawSelectedPoint(context, transformation, _points[_selectedPoint - 1]);
            }
        }

        public override GraphTool GetSelection()
        {
            if (_selectedBody || _selectedPoint > 0)
            {
                return this;
            }
            return _text.GetSelection();
        }

        public override bool ResetSelection()
        {
            bool result = _selectedBody || _selectedPoint > 0;
            if (result)
            {
                _selectedBody = false;
                _selectedPoint = 0;
            }
            return result || _text.ResetSelection();
        }

        public override void MoveSelection(Vector shift)
        {
            if (_selectedPoint > 0)
            {
                _points[_selectedPoint - 1] += shift;
                // Index 2 is the vertex. The perpendicular and parallel pass through it, so both
                // are rebuilt before the angle.
                if (_selectedPoint == 3)
                {
                    UpdateBaseLine();
                    SetPerpendicular();
                }
                Calculate();
            }
            else if (_selectedBody)
            {
                for (int i = 0; i < _points.Length; ++i)
                {
                    _points[i] += shift;
                }
                // The base, perpendicular and parallel are clipped again because _drawRect does
                // not move with the shift.
                UpdateBaseLine();
                SetPerpendicular();
            }

            // The label is anchored at the vertex, so it follows body moves and vertex moves only.
            if (_selectedBody || _selectedPoint == 3)
            {
                _text.MoveAnchor(shift);
            }
        }

        public override bool Hover(Transform transformation, Point mousePoint)
        {
            if (IsFinished)
            {
                if (_text.Hover(transformation, mousePoint))
                {
                    return true;
                }

                _selectedPoint = 0;
                _selectedBody = false;

                // Check on points
                for (int i = 0; i < 2; ++i)
                {
                    // Only the vertex [2] and the arm end [3] can be picked, stored as one-based 3
                    // or 4.
                    if (PointHovered(transformation, _points[i + 2], mousePoint))
                    {
                        _selectedPoint = i + 3;
                        return true;
                    }
                }

                // Check on lines
                for (int i = 0; i < 4; ++i)
                {
                    if (LineHovered(transformation, _points[2 * i + 2], _points[2 * i + 3], mousePoint))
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
            for (int i = 0; i < 4; ++i)
            {
                // Writes the arm, base, perpendicular and parallel as four two-point lines, in
                // that order; Parse relies on this order.
                DicomStorage.AppendPolyLine(container, new Point[] { _points[2 * i + 2], _points[2 * i + 3] }, groupId);
            }
            _text.TransferDicomObjects(container, groupId);
        }

        public static GraphTool Parse(ViewerDicomImage dicom, List<DicomGraphElement> elements)
        {
            if (elements.Count == 5)
            {
                DicomGraphText text = elements.FirstOrDefault(t => t is DicomGraphText) as DicomGraphText;
                if (text != null)
                {
                    // Keeps only two-point lines (four coordinates) and maps them, in stored
                    // order, to the pairs [2]-[9].
                    var objects = elements.OfType<DicomGraphObject>().Where(t => t.Points.Length == 4).ToArray();

                    if (objects.Length == 4)
                    {
                        // The origin start point only feeds the region lookup for _drawRect.
                        SharpAngleGraphTool result = new SharpAngleGraphTool(dicom, new Point());

                        for (int i = 0; i < 4; ++i)
                        {
                            result._points[2 * i + 2] = new Point(objects[i].Points[0], objects[i].Points[1]);
                            result._points[2 * i + 3] = new Point(objects[i].Points[2], objects[i].Points[3]);
                        }
                        // The clicked base points are not stored. The extended ends lie on the
                        // same line, so UpdateBaseLine rebuilds the same extended line from them.
                        result._points[0] = result._points[4];
                        result._points[1] = result._points[5];

                        result._text = text.CreateGraphTool(dicom) as TextGraphTool;
                        result._text.Parent = result;

                        // Step is set to 3 to match a tool built interactively up to its last
                        // step.
                        result.Step = 3;
                        result.Finish();

                        return result;
                    }
                }
            }
            return null;
        }
    }
}
