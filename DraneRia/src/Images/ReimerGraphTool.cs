using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace DraneRia.Images {
    public class ReimerGraphTool : GraphTool {
        /// <summary>
        /// Margin in image units, one 150th of the image height. It is used to inset _drawRect and
        /// to extend perpendiculars past their ends.
        /// </summary>
        private int _dsize;
        /// <summary>
        /// Rectangle that the baseline and the perpendiculars through point 4 are clipped to: the
        /// region containing the start point, or else the whole image, inset by _dsize on every
        /// side.
        /// </summary>
        private Rect _drawRect;
        private Point[] _points;
        private TextGraphTool _text;
        /// <summary>
        /// Set by Hover when any of the six saved lines is under the mouse. A body drag then moves
        /// the whole figure.
        /// </summary>
        private bool _selectedBody;
        private int _selectedPoint;

        public ReimerGraphTool(ViewerDicomSource image, Point startPoint) : base(image, AnnotationGroup.Reimer, ToolType.Measurement, Layout.ToolElementKind.ReimerTool, false) {
            // Every slot starts at the start point, so lines are degenerate until each step fills
            // its slots.
            _points = Enumerable.Repeat(startPoint, 17).ToArray();
            Step = 1;
            var region = Image.RegionList?.GetPointRegion(_points[0].X, _points[0].Y);
            // With a height of 3000 the margin is 20. Heights under 150 give 0.
            _dsize = Image.Height / 150;
            _drawRect = region is null ? new Rect(_dsize, _dsize, Image.Width - 2 * _dsize, Image.Height - 2 * _dsize)
                : new Rect(region.Rect.X + _dsize, region.Rect.Y + _dsize, region.Rect.Width - 2 * _dsize, region.Rect.Height - 2 * _dsize);
        }

        public override string Name => "Reimer";

        /// <summary>
        /// Picks the side the percentage is measured from by testing whether the midpoint of
        /// diameter 7–8 lies in the left half of the image. When that diameter is vertical, the top
        /// half is tested instead.
        /// </summary>
        private bool IsLeft() {
            if (_points[7].X == _points[8].X)
                return _points[7].Y + (_points[8].Y - _points[7].Y) / 2 < Image.Height / 2;
            return _points[7].X + (_points[8].X - _points[7].X) / 2 < Image.Width / 2;
        }

        private void ChangePoints(int p0, int p1) {
            var p = _points[p0];
            _points[p0] = _points[p1];
            _points[p1] = p;
        }

        /// <summary>
        /// Building stage: 1 baseline, 2 circle centre, 3 circle radius, 4 final point, 5 finished.
        /// </summary>
        public int Step { get; private set; }

        /// <summary>
        /// Commits the current stage on a click, moves to the next stage and seeds its slot with
        /// the click point. At stage 1 the baseline ends are swapped when slot 0 lies to the right
        /// of the click.
        /// </summary>
        public void NextStep(Point point) {
            if (Step == 1 && _points[0].X > point.X)
                ChangePoints(0, 1);
            Step++;
            // The label must exist before SetEnd runs at stage 4, because Calculate writes into
            // _text.
            if (Step == 4)
                _text = new TextGraphTool(Image, string.Empty, this, _points[0], _points[0], AlignmentX.Left);
            // SetEnd returns early when IsFinished is set. Otherwise it would write the click into
            // slot 5, the baseline's first end.
            if (Step == 5)
                Finish();
            SetEnd(point);
        }

        /// <summary>
        /// Returns where the line y = k·x + b crosses the edge at x. If that y falls above or below
        /// the rectangle, the point slides along the line to the top or bottom edge. Example: with
        /// k 2, b 0, x 0 and a top of 10, y is 0, which clips to y 10 and x 5. k must be nonzero
        /// whenever clipping happens, so callers handle horizontal lines themselves.
        /// </summary>
        private Point GetEndPoint(double x, double k, double b) { // k is tan, b = y0 - k * x0
            var y = k * x + b;
            if (y < _drawRect.Top) {
                y = _drawRect.Top;
                x = (y - b) / k;
            }
            else if (y > _drawRect.Bottom) {
                y = _drawRect.Bottom;
                x = (y - b) / k;
            }
            return new Point(x, y);
        }

        /// <summary>
        /// Derives slots 9–16 from diameter 7–8 and point 4, then reports the share of the diameter
        /// on one side of the perpendicular through 4. Horizontal and vertical diameters get
        /// axis-aligned branches, because the slope form divides by the X difference and by the
        /// slope.
        /// </summary>
        public void Calculate() {
            double clh;
            double tlh;
            if (Math.Abs(_points[8].Y - _points[7].Y) < 0.0000001) {
                // Point 4 is clamped into the X span of 7 and 8, which SetEnd leaves with 7 on the
                // left. This keeps clh between 0 and tlh.
                if (_points[4].X < _points[7].X)
                    _points[4] = new Point(_points[7].X, _points[4].Y);
                else if (_points[4].X > _points[8].X)
                    _points[4] = new Point(_points[8].X, _points[4].Y);
                _points[9] = new Point(_points[7].X, _points[4].Y);
                _points[10] = new Point(_points[8].X, _points[4].Y);
                // Passes 0 and 1 give full-height perpendiculars through 7 and 8, and pass 2 gives
                // one through point 4. Slots 11–16 hold their ends.
                for (var i = 0; i < 3; i++) {
                    _points[11 + i * 2] = new Point(_points[i < 2 ? 7 + i : 4].X, _drawRect.Top);
                    _points[12 + i * 2] = new Point(_points[i < 2 ? 7 + i : 4].X, _drawRect.Bottom);
                }
                // Signed distances along X. With 7 at 100, 8 at 200 and 4 at 130, clh is 30 and
                // tlh is 100.
                clh = _points[4].X - _points[7].X;
                tlh = _points[8].X - _points[7].X;
            }
            else if (Math.Abs(_points[8].X - _points[7].X) < 0.0000001) {
                if (_points[4].Y < _points[7].Y)
                    _points[4] = new Point(_points[4].X, _points[7].Y);
                else if (_points[4].Y > _points[8].Y)
                    _points[4] = new Point(_points[4].X, _points[8].Y);
                _points[9] = new Point(_points[4].X, _points[7].Y);
                _points[10] = new Point(_points[4].X, _points[8].Y);
                for (var i = 0; i < 3; i++) {
                    _points[11 + i * 2] = new Point(_drawRect.Left, _points[i < 2 ? 7 + i : 4].Y);
                    _points[12 + i * 2] = new Point(_drawRect.Right, _points[i < 2 ? 7 + i : 4].Y);
                }
                clh = _points[4].Y - _points[7].Y;
                tlh = _points[8].Y - _points[7].Y;
            }
            else {
                // k1 is the diameter slope and b1 the intercept of the parallel line through point
                // 4. k2 is the perpendicular slope, nonzero and finite here.
                var k1 = (_points[8].Y - _points[7].Y) / (_points[8].X - _points[7].X);
                var b1 = _points[4].Y - k1 * _points[4].X;
                var k2 = -1 / k1;
                double b2 = 0;
                for (var i = 0; i < 3; i++) {
                    // direction compares slot 9 from the previous pass or call with slot 7 to
                    // choose the sign of dx. dx is the X component of a step of _dsize along slope
                    // k2.
                    var direction = _points[9].Y < _points[7].Y ? 1 : -1;
                    var dx = Math.Sign(k2) * direction * _dsize / Math.Sqrt(1 + k2 * k2);
                    if (i == 2) {
                        // Cross products test whether point 4 lies beyond the perpendicular at 7
                        // or at 8. If it does, 4 snaps to that end, the sloped counterpart of the
                        // clamp above.
                        if (direction * (_points[9].X - _points[7].X) * (_points[4].Y - _points[7].Y) < direction * (_points[9].Y - _points[7].Y) * (_points[4].X - _points[7].X))
                            _points[4] = _points[7];
                        else if (direction * (_points[10].X - _points[8].X) * (_points[4].Y - _points[8].Y) > direction * (_points[10].Y - _points[8].Y) * (_points[4].X - _points[8].X))
                            _points[4] = _points[8];
                        // The perpendicular through point 4, clipped to the drawing rectangle,
                        // becomes slots 15–16.
                        b2 = _points[4].Y - k2 * _points[4].X;
                        _points[15] = GetEndPoint(_drawRect.Left, k2, b2);
                        _points[16] = GetEndPoint(_drawRect.Right, k2, b2);
                        continue;
                    }
                    // Slot 9+i is where the perpendicular through 7+i crosses the parallel through
                    // 4. The drawn segment runs from dx beyond that crossing to dx beyond 7+i.
                    b2 = _points[7 + i].Y - k2 * _points[7 + i].X;
                    _points[9 + i] = new Point((b2 - b1) / (k1 - k2), k2 * (b2 - b1) / (k1 - k2) + b2);
                    _points[11 + i * 2] = new Point(_points[9 + i].X - dx, k2 * (_points[9 + i].X - dx) + b2);
                    _points[12 + i * 2] = new Point(_points[7 + i].X + dx, k2 * (_points[7 + i].X + dx) + b2);
                }
                // foot is where the perpendicular through point 4 meets line b1. Because b1 was
                // taken before any snap, foot differs from point 4 only when 4 was snapped.
                var foot = new Point((b2 - b1) / (k1 - k2), k2 * (b2 - b1) / (k1 - k2) + b2);
                // Unsigned lengths here: clh runs from slot 9 along the parallel, and tlh is the
                // diameter length.
                clh = Math.Sqrt((foot.X - _points[9].X) * (foot.X - _points[9].X) + (foot.Y - _points[9].Y) * (foot.Y - _points[9].Y));
                tlh = Math.Sqrt((_points[8].X - _points[7].X) * (_points[8].X - _points[7].X) + (_points[8].Y - _points[7].Y) * (_points[8].Y - _points[7].Y));
            }
            // The share is measured from the 7 end when IsLeft, otherwise from the 8 end. With clh
            // 30 and tlh 100 this gives 30.0 or 70.0.
            var p = 100 * (IsLeft() ? clh : tlh - clh) / tlh;
            // The value is rounded to one decimal, matching the F1 label text.
            MeasureEvent(MeasureId, 0, Math.Round(p, 1), "%");
            _text.Text = p.ToString("F1") + "%";
        }

        /// <summary>
        /// Extends the line through slots 0 and 1 to the rectangle's edges as slots 5–6. Horizontal
        /// and vertical baselines go straight to the edges. Others pass through GetEndPoint, with b
        /// being the y-intercept y0 − k·x0 rewritten over the X difference.
        /// </summary>
        private void UpdateBaseLine() {
            if (Math.Abs(_points[1].Y - _points[0].Y) < 0.0000001) {
                _points[5] = new Point(_drawRect.X, _points[0].Y);
                _points[6] = new Point(_drawRect.Right, _points[0].Y);
                return;
            }
            if (Math.Abs(_points[1].X - _points[0].X) < 0.0000001) {
                _points[5] = new Point(_points[0].X, _drawRect.Top);
                _points[6] = new Point(_points[0].X, _drawRect.Bottom);
                return;
            }
            var k = (_points[1].Y - _points[0].Y) / (_points[1].X - _points[0].X);
            var b = (_points[1].X * _points[0].Y - _points[0].X * _points[1].Y) / (_points[1].X - _points[0].X);
            _points[5] = GetEndPoint(_drawRect.Left, k, b);
            _points[6] = GetEndPoint(_drawRect.Right, k, b);
        }

        /// <summary>
        /// Follows the mouse for the current stage by writing slot Step and deriving the dependent
        /// slots. Stage 1 extends the baseline, stage 3 builds the diameter, and stage 4 updates
        /// the percentage and label. Stage 2 only stores the centre.
        /// </summary>
        public void SetEnd(Point point) {
            if (IsFinished)
                return;
            _points[Step] = point;
            if (Step == 1) {
                UpdateBaseLine();
                return;
            }
            if (Step == 3) {
                // d is the circle radius. Slots 7 and 8 become the ends of the diameter through
                // centre 2, parallel to the baseline.
                var d = Math.Sqrt((_points[3].X - _points[2].X) * (_points[3].X - _points[2].X) + (_points[3].Y - _points[2].Y) * (_points[3].Y - _points[2].Y));
                if (Math.Abs(_points[1].Y - _points[0].Y) < 0.0000001) {
                    _points[7] = new Point(_points[2].X - d, _points[2].Y);
                    _points[8] = new Point(_points[2].X + d, _points[2].Y);
                    return;
                }
                if (Math.Abs(_points[1].X - _points[0].X) < 0.0000001) {
                    _points[7] = new Point(_points[2].X, _points[2].Y - d);
                    _points[8] = new Point(_points[2].X, _points[2].Y + d);
                    return;
                }
                var k = (_points[1].Y - _points[0].Y) / (_points[1].X - _points[0].X);
                var b = _points[2].Y - k * _points[2].X;
                // dx is the X share of d along slope k. With k 0.75 and d 10, dx is 8 and the Y
                // offset is 6, so both ends lie 10 units from the centre.
                var dx = d / Math.Sqrt(1 + k * k);
                _points[7] = new Point(_points[2].X - dx, k * (_points[2].X - dx) + b);
                _points[8] = new Point(_points[2].X + dx, k * (_points[2].X + dx) + b);
                return;
            }
            if (Step == 4) {
                Calculate();
                // The label goes at slot 9, right-aligned, when IsLeft, otherwise at slot 10,
                // left-aligned.
                var point2 = IsLeft() ? _points[9] : _points[10];
                _text.UpdatePosition(point2, point2, IsLeft() ? AlignmentX.Right : AlignmentX.Left);
            }
        }

        /// <summary>
        /// Valid once the baseline ends are more than 3 units apart.
        /// </summary>
        public override bool IsValid => Step == 0 ? true : (_points[0] - _points[1]).Length > 3;

        /// <summary>
        /// Draws five concentric circles around the candidate centre. delta divides 15 by the
        /// transform's X scale, so the rings stay about 15 screen units apart at any zoom. At scale
        /// 3, delta is 5 image units. At scale 4, 3.75 truncates to 3.
        /// </summary>
        private void DrawTarget(DrawingContext context, Transform transformation, Point point) {
            for (var i = 0; i < 5; i++) {
                var delta = (int)(15 / Math.Sqrt(transformation.Value.M11 * transformation.Value.M11 + transformation.Value.M12 * transformation.Value.M12));
                DrawEllipse(context, transformation, new Point(point.X - (i + 1) * delta, point.Y - (i + 1) * delta), new Point(point.X + (i + 1) * delta, point.Y + (i + 1) * delta), BuildColor);
            }
        }

        /// <summary>
        /// The baseline always shows. Stage 2 adds the target, stage 3 the circle being sized, and
        /// stage 4 onward the guide lines and the label.
        /// </summary>
        public override void Draw(DrawingContext context, Transform transformation) {
            DrawLine(context, transformation, new[] { _points[5], _points[6] }, 2, _selectedBody ? SelectColor : LineColor, DashStyles.Solid, KnobsKind.None);
            if (!IsFinished && Step < 2)
                DrawLine(context, transformation, new[] { _points[0] }, 1, BuildColor, DashStyles.Solid, KnobsKind.Ends);
            if (Step == 2)
                DrawTarget(context, transformation, _points[2]);
            else if (Step == 3) {
                var r = Math.Sqrt((_points[3].X - _points[2].X) * (_points[3].X - _points[2].X) + (_points[3].Y - _points[2].Y) * (_points[3].Y - _points[2].Y));
                DrawEllipse(context, transformation, new Point(_points[2].X - r, _points[2].Y - r), new Point(_points[2].X + r, _points[2].Y + r), BuildColor);
            }
            else if (Step > 2) {
                for (var i = 0; i < 5; i++)
                    DrawLine(context, transformation, new[] { _points[7 + 2 * i], _points[8 + 2 * i] }, 2, _selectedBody ? SelectColor : LineColor, DashStyles.Solid, KnobsKind.None);
                _text.Draw(context, transformation);
            }
        }

        public override GraphTool GetSelection() {
            if (_selectedBody || _selectedPoint > 0)
                return this;
            // With nothing of its own selected, selection falls through to the label, which can be
            // picked separately.
            return _text.GetSelection();
        }

        public override bool ResetSelection() {
            var retVal = _selectedBody || _selectedPoint > 0;
            if (retVal) {
                _selectedBody = false;
                _selectedPoint = 0;
            }
            // Because of the short-circuit, the label is reset only when the tool itself had no
            // selection.
            return retVal || _text.ResetSelection();
        }

        /// <summary>
        /// A body drag shifts all 17 slots. It then rebuilds the baseline and guide lines so their
        /// ends re-clip to the unmoved _drawRect, and recomputes the percentage.
        /// </summary>
        public override void MoveSelection(Vector shift) {
            if (_selectedBody) {
                for (var i = 0; i < _points.Length; i++)
                    _points[i] += shift;
                UpdateBaseLine();
                Calculate();
            }
            if (_selectedBody)
                _text.MoveAnchor(shift);
        }

        /// <summary>
        /// Only a finished tool reacts. The label is tested first, and the flags are cleared before
        /// the six lines are tested, so a miss leaves nothing selected.
        /// </summary>
        public override bool Hover(Transform transformation, Point mousePoint) {
            if (IsFinished) {
                if (_text.Hover(transformation, mousePoint))
                    return true;
                _selectedPoint = 0;
                _selectedBody = false;
                for (var i = 0; i < 6; i++) {
                    if (LineHovered(transformation, _points[5 + 2 * i], _points[6 + 2 * i], mousePoint)) {
                        _selectedBody = true;
                        return true;
                    }
                }
            }
            return false;
        }

        public override void TransferDicomObjects(DicomGraphItem container, uint? groupId) {
            for (var i = 0; i < 6; i++)
                DicomStorage.AppendPolyLine(container, new[] { _points[5 + 2 * i], _points[6 + 2 * i] }, groupId);
            _text.TransferDicomObjects(container, groupId);
        }

        /// <summary>
        /// Rebuilds a finished tool from exactly seven elements: one text and six four-coordinate
        /// lines. The lines are read in stored order into slots 5–16.
        /// </summary>
        public static GraphTool Parse(ViewerDicomImage dicom, System.Collections.Generic.List<DicomGraphElement> elements) {
            if (elements.Count != 7)
                return null;
            if (elements.FirstOrDefault(t => t is DicomGraphText) is DicomGraphText dicomText) {
                DicomGraphObject[] lines = elements.Where(t => t is DicomGraphObject && (t as DicomGraphObject).Points.Length == 4).Select(t => t as DicomGraphObject).ToArray();
                if (lines.Length == 6) {
                    // A default start point places _drawRect from the region at the origin, or
                    // from the whole image.
                    var reimerTool = new ReimerGraphTool(dicom, default(Point));
                    for (var i = 0; i < 6; i++) {
                        reimerTool._points[5 + 2 * i] = new Point(lines[i].Points[0], lines[i].Points[1]);
                        reimerTool._points[6 + 2 * i] = new Point(lines[i].Points[2], lines[i].Points[3]);
                    }
                    // The baseline ends are restored as the extended ends, which lie on the same
                    // line.
                    reimerTool._points[0] = reimerTool._points[5];
                    reimerTool._points[1] = reimerTool._points[6];
                    double x, y;
                    // Point 4 is recovered where parallel 9–10 crosses perpendicular 15–16.
                    // Exactly horizontal or vertical lines are read off directly.
                    if (reimerTool._points[9].Y == reimerTool._points[10].Y) {
                        x = reimerTool._points[15].X;
                        y = reimerTool._points[9].Y;
                    }
                    else if (reimerTool._points[9].X == reimerTool._points[10].X) {
                        x = reimerTool._points[9].X;
                        y = reimerTool._points[15].Y;
                    }
                    else {
                        var k1 = (reimerTool._points[10].Y - reimerTool._points[9].Y) / (reimerTool._points[10].X - reimerTool._points[9].X);
                        var b1 = reimerTool._points[9].Y - k1 * reimerTool._points[9].X;
                        var k2 = (reimerTool._points[16].Y - reimerTool._points[15].Y) / (reimerTool._points[16].X - reimerTool._points[15].X);
                        x = (reimerTool._points[15].Y - k2 * reimerTool._points[15].X - b1) / (k1 - k2);
                        y = k1 * x + b1;
                    }
                    reimerTool._points[4] = new Point(x, y);
                    reimerTool._text = dicomText.CreateGraphTool(dicom) as TextGraphTool;
                    reimerTool._text.Parent = reimerTool;
                    // Step 5 matches the state NextStep leaves after the final click.
                    reimerTool.Step = 5;
                    reimerTool.Finish();
                    return reimerTool;
                }
            }
            return null;
        }
    }
}
