/*
 * Builds, edits, draws and stores an angle pair measured against a baseline, all through one
 * shared six-slot point array. Step picks the slot that SetEnd writes, and NextStep advances Step
 * over three commits. The first commit ends the baseline, the second ends the first ray and the
 * third ends the second ray, then the tool finishes. Once finished, Hover chooses a label, a knob
 * or a line, and MoveSelection drags the choice and recomputes what depends on it.
 * TransferDicomObjects writes five elements in a fixed order, and Parse reads that order back.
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
    public class AcetabularIndexGraphTool : GraphTool
    {
        /// <summary>
        /// Slots 0 and 1 are the baseline points, ordered left to right. Slots 2 and 3 end the rays
        /// drawn from slots 0 and 1. Slots 4 and 5 are the baseline stretched to _drawRect, and
        /// only UpdateBaseLine or Parse sets them.
        /// </summary>
        private Point[] _points;
        /// <summary>
        /// The region around the start point is shrunk by _dsize on every side, or the whole image
        /// is when no region is found; the baseline never extends past it.
        /// </summary>
        private Rect _drawRect;
        /// <summary>
        /// This inset is one 150th of the image height by integer division: 1500 pixels gives 10,
        /// and under 150 gives 0.
        /// </summary>
        private int _dsize;
        /// <summary>
        /// Label 0 belongs to the ray from slot 0 and label 1 to the ray from slot 1; they stay
        /// null until steps 2 and 3 create them.
        /// </summary>
        private TextGraphTool[] _texts;
        private bool _selectedBody;
        /// <summary>
        /// This is the one-based slot of the hovered knob, so 1 to 4 map to slots 0 to 3, and 0
        /// means none.
        /// </summary>
        private int _selectedPoint;

        public AcetabularIndexGraphTool(ViewerDicomSource image, Point startPoint)
            : base(image, AnnotationGroup.AcetabularIndex, ToolType.Measurement, ToolElementKind.AcetabularIndexTool, false)
        {
            _texts = new TextGraphTool[2];
            _points = new Point[] { startPoint, startPoint, startPoint, startPoint, startPoint, startPoint };
            this.Step = 1;
            DicomRegion region = this.Image.RegionList != null ? this.Image.RegionList.GetPointRegion(_points[0].X, _points[0].Y) : null;
            _dsize = this.Image.Height / 150;
            // Only the start point picks the region, so the clip rectangle stays fixed while
            // points move later.
            _drawRect = region != null
                ? new Rect(region.Rect.X + _dsize, region.Rect.Y + _dsize, region.Rect.Width - 2 * _dsize, region.Rect.Height - 2 * _dsize)
                : new Rect(_dsize, _dsize, Image.Width - 2 * _dsize, Image.Height - 2 * _dsize);
        }

        public override string Name
        {
            get { return "Acetabular Index"; }
        }

        /// <summary>
        /// Step is 1 while the baseline end is placed, 2 for the first ray and 3 for the second; it
        /// doubles as the slot index in SetEnd.
        /// </summary>
        public int Step { get; private set; }

        /// <summary>
        /// Returns the point on y = kx + b at x, slid along the line to the top or bottom edge when
        /// y leaves _drawRect. Example: Top 10, k 2, b 0, x 2 gives y 4, which is moved to (5,10).
        /// </summary>
        private Point GetEndPoint(double x, double k, double b)
        {
            double y = k * x + b;
            if (y < _drawRect.Top)
            {
                y = _drawRect.Top;
                x = (y - b) / k;
            }
            else if (y > _drawRect.Bottom)
            {
                y = _drawRect.Bottom;
                x = (y - b) / k;
            }
            return new Point(x, y);
        }

        public void NextStep(Point point)
        {
            // The first commit orders the baseline points by X, then by Y, so slot 0 is the left
            // or upper one and pairs with slot 4 at that edge.
            if (this.Step == 1 && (_points[0].X > point.X || (_points[0].X == point.X && _points[0].Y > point.Y)))
            {
                // reverse points
                _points[1] = _points[0];
                _points[0] = point;
                // point now holds the old first point, so the SetEnd below stores it in slot 1.
                point = _points[1];
            }

            this.SetEnd(point);
            // At step 3 the second ray is final, so Step stays 3 and the tool finishes.
            if (this.Step == 3)
            {
                this.Finish();
                return;
            }

            this.Step++;
            // This is always true after the increment; the label starts at slot 0, and the SetEnd
            // below moves it to its ray's start.
            if (this.Step > 1) // init new text
            {
                _texts[Step - 2] = new TextGraphTool(this.Image, string.Empty, this, _points[0], _points[0]);
                // Seeds the new ray's end with the point just committed, so the first ray
                // initially points at slot 1.
                this.SetEnd(point);
            }
        }

        /// <summary>
        /// Computes the angle at slot idx between the ray to slot idx + 2 and baseline end idx + 4,
        /// as the arccosine of the normalized dot product, from 0 to 180 degrees. Example: slot
        /// (10,10), end (0,10) and ray end (10,0) give 90.0°. A zero-length vector yields NaN,
        /// which empties the label while MeasureEvent still receives NaN.
        /// </summary>
        private void Calculate(int idx)
        {
            var vector1 = new Point(_points[idx + 4].X - _points[idx].X, _points[idx + 4].Y - _points[idx].Y);
            var vector2 = new Point(_points[idx + 2].X - _points[idx].X, _points[idx + 2].Y - _points[idx].Y);
            double angle = Math.Acos((vector1.X * vector2.X + vector1.Y * vector2.Y) /
                (Math.Sqrt(vector1.X * vector1.X + vector1.Y * vector1.Y) * Math.Sqrt(vector2.X * vector2.X + vector2.Y * vector2.Y))) * 180 / Math.PI;

            MeasureEvent(this.MeasureId, idx, Math.Round(angle, 1), "°");

            _texts[idx].Text = double.IsNaN(angle) ? "" : string.Format("{0:F1}°", angle);
        }

        /// <summary>
        /// Rebuilds slots 4 and 5 from slots 0 and 1. Horizontal and vertical lines span _drawRect
        /// directly, and the 1e-7 tolerance keeps the slope given to GetEndPoint finite and
        /// nonzero.
        /// </summary>
        private void UpdateBaseLine()
        {
            if (Math.Abs(_points[1].Y - _points[0].Y) < 0.0000001)
            {
                _points[4] = new Point(_drawRect.X, _points[0].Y);
                _points[5] = new Point(_drawRect.Right, _points[0].Y);
            }
            else if (Math.Abs(_points[1].X - _points[0].X) < 0.0000001)
            {
                _points[4] = new Point(_points[0].X, _drawRect.Top);
                _points[5] = new Point(_points[0].X, _drawRect.Bottom);
            }
            else
            {
                double k = (_points[1].Y - _points[0].Y) / (_points[1].X - _points[0].X);
                // This is the intercept from the two-point form: (0,0) and (10,5) give k 0.5 and b
                // 0, so a left edge at x 2 puts slot 4 at (2,1).
                double b = (_points[1].X * _points[0].Y - _points[0].X * _points[1].Y) / (_points[1].X - _points[0].X);
                _points[4] = GetEndPoint(_drawRect.Left, k, b);
                _points[5] = GetEndPoint(_drawRect.Right, k, b);
            }
        }

        /// <summary>
        /// At step 1 this moves the baseline end; otherwise it moves the end of ray Step - 2 and
        /// refreshes that ray's angle and label.
        /// </summary>
        public void SetEnd(Point point)
        {
            _points[this.Step] = point;
            if (this.Step == 1)
            {
                UpdateBaseLine();
            }
            else
            {
                int idx = Step - 2;
                this.Calculate(idx);
                // Anchors the label at the ray's start and nudges a second point 0.001 toward
                // smaller Y when the ray heads to larger Y, and toward larger Y otherwise.
                _texts[idx].UpdatePosition(
                    _points[idx],
                    new Point(_points[idx].X, _points[idx].Y + 0.001 * (_points[idx + 2].Y > _points[idx].Y ? -1 : 1)),
                    _points[idx + 2].X > _points[idx].X ? AlignmentX.Right : AlignmentX.Left);
            }
        }

        public override bool IsValid
        {
            // Only the baseline points count here, and they must be more than 3 units apart.
            get { return (_points[0] - _points[1]).Length > 3.0; }
        }

        private void DrawAngle(int idx, DrawingContext context, Transform transformation)
        {
            var points = new Point[] { _points[idx], _points[idx + 2] };
            this.DrawLine(context, transformation, points, 2, _selectedBody ? SelectColor : LineColor, DashStyles.Solid, KnobsKind.All);
            _texts[idx].Draw(context, transformation);
        }

        public override void Draw(DrawingContext context, Transform transformation)
        {
            // The baseline has no knobs because slots 4 and 5 cannot be dragged.
            this.DrawLine(context, transformation, new Point[] { _points[4], _points[5] }, 2, _selectedBody ? SelectColor : LineColor, DashStyles.Solid, KnobsKind.None);
            if (this.Step > 1)
            {
                DrawAngle(0, context, transformation);
                if (Step > 2)
                {
                    DrawAngle(1, context, transformation);
                }
                else
                {
                    // While the first ray is placed, slot 1 is shown as a lone knob; at step 1,
                    // slot 0 is shown the same way.
                    DrawLine(context, transformation, new Point[] { _points[1] }, 1, BuildColor, DashStyles.Solid, KnobsKind.Ends);
                }
            }
            else
            {
                DrawLine(context, transformation, new Point[] { _points[0] }, 1, BuildColor, DashStyles.Solid, KnobsKind.Ends);
            }

            if (_selectedPoint > 0)
            {
                DrawSelectedPoint(context, transformation, _points[_selectedPoint - 1]);
            }
        }

        public override GraphTool GetSelection()
        {
            // The tool's own selection wins over any label selection.
            return (_selectedBody || _selectedPoint > 0) ? this : (_texts[0].GetSelection() ?? _texts[1].GetSelection());
        }

        public override bool ResetSelection()
        {
            bool found = _selectedBody || _selectedPoint > 0;
            if (found)
            {
                _selectedBody = false;
                _selectedPoint = 0;
            }
            // This short-circuits, so labels stay untouched when the tool held the selection, and
            // label 1 is reset only if label 0 was not selected.
            return found || _texts[0].ResetSelection() || _texts[1].ResetSelection();
        }

        public override void MoveSelection(Vector shift)
        {
            if (_selectedPoint > 0)
            {
                _points[_selectedPoint - 1] += shift;
                // The baseline is rebuilt after every move, before the angles are measured
                // against its ends, so slots 4 and 5 never need dragging themselves.
                UpdateBaseLine();
                // Slot 3 feeds only the second angle and slot 2 only the first, so each skips the
                // other; slots 0 and 1 refresh both.
                if (_selectedPoint != 4)
                    Calculate(0);
                if (_selectedPoint != 3)
                    Calculate(1);
            }
            else if (_selectedBody)
            {
                for (int i = 0; i < _points.Length; i++)
                {
                    _points[i] += shift;
                }
                // The shifted slots 4 and 5 are recomputed against the unmoved _drawRect.
                UpdateBaseLine();
            }
            // The labels sit on slots 0 and 1, so they follow only those moves.
            if (_selectedBody || _selectedPoint == 1 || _selectedPoint == 2)
            {
                _texts[0].SetAnchor(_points[0]);
                _texts[1].SetAnchor(_points[1]);
            }
        }

        public override bool Hover(Transform transformation, Point mousePoint)
        {
            // Labels are tested first, so a label over a line takes the hover.
            if (this.IsFinished)
            {
                if (_texts[0].Hover(transformation, mousePoint))
                {
                    return true;
                }
                if (_texts[1].Hover(transformation, mousePoint))
                {
                    return true;
                }

                _selectedPoint = 0;
                _selectedBody = false;
                for (int i = 0; i < 4; i++)
                {
                    if (PointHovered(transformation, _points[i], mousePoint))
                    {
                        _selectedPoint = i + 1;
                        return true;
                    }
                }

                for (int i = 0; i < 3; i++)
                {
                    // The lines tested are slot 0 to 2, slot 1 to 3, then the baseline from slot 5
                    // to 4.
                    if (LineHovered(transformation, _points[i < 2 ? i : 5], _points[i + 2], mousePoint))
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
            // Parse relies on this order: baseline first, then each ray followed by its label.
            DicomStorage.AppendPolyLine(container, new Point[] { _points[4], _points[5] }, groupId);
            for (int i = 0; i < 2; i++)
            {
                DicomStorage.AppendPolyLine(container, new Point[] { _points[i], _points[i + 2] }, groupId);
                _texts[i].TransferDicomObjects(container, groupId);
            }
        }

        public static GraphTool Parse(ViewerDicomImage dicom, List<DicomGraphElement> elements)
        {
            // Accepts exactly three two-point polylines and two texts, and returns null for
            // anything else.
            if (elements.Count == 5)
            {
                DicomGraphObject[] polyLines = elements.OfType<DicomGraphObject>().Where(t => t.Points.Length == 4).ToArray();
                DicomGraphText[] texts = elements.OfType<DicomGraphText>().ToArray();

                if (polyLines.Length == 3 && texts.Length == 2)
                {
                    // Every slot is overwritten below, so the start point only drives the region
                    // lookup at (0,0).
                    var result = new AcetabularIndexGraphTool(dicom, new Point());
                    for (int i = 0; i < 3; i++)
                    {
                        var p1 = new Point(polyLines[i].Points[0], polyLines[i].Points[1]);
                        var p2 = new Point(polyLines[i].Points[2], polyLines[i].Points[3]);
                        // The first polyline holds the baseline ends, and the next two fill slots
                        // 0 and 2, then slots 1 and 3.
                        if (i == 0)
                        {
                            result._points[4] = p1;
                            result._points[5] = p2;
                        }
                        else
                        {
                            result._points[i - 1] = p1;
                            result._points[i + 1] = p2;
                        }
                    }
                    for (int i = 0; i < 2; i++)
                    {
                        result._texts[i] = texts[i].CreateGraphTool(dicom) as TextGraphTool;
                        result._texts[i].Parent = result;
                    }
                    // The stored baseline ends are kept as read instead of recomputed.
                    result.Step = 3;
                    result.Finish();
                    return result;
                }
            }
            return null;
        }
    }
}
