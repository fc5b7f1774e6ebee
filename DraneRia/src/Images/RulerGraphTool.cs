/*
 * Measures the calibrated distance between two points and shows it in a child text label. The
 * constructor puts both ends at the start point. While building, SetEnd moves the second end,
 * recomputes the length and repositions the label. Once finished, Hover picks the label, an end or
 * the line, and MoveSelection drags whichever part was picked. The segment and label are saved as
 * a polyline plus text, which Parse turns back into a finished tool.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace DraneRia.Images {
    public class RulerGraphTool : GraphTool {
        private TextGraphTool _text;
        private Point[] _points;
        private bool _selectedBody;
        /// <summary>
        /// One-based index of the picked end: 0 none, 1 start, 2 end.
        /// </summary>
        private int _selectedPoint;

        public RulerGraphTool(ViewerDicomSource image, Point startPoint) : base(image, AnnotationGroup.Ruler, ToolType.Measurement, Layout.ToolElementKind.RulerTool, false) {
            _points = new[] { startPoint, startPoint };
            _text = new TextGraphTool(Image, string.Empty, this, _points[0], _points[0], AlignmentX.Left);
        }

        public override string Name => "Ruler";

        /// <summary>
        /// Uses the calibration at the start point and scales X and Y separately. A 30 by 40 pixel
        /// offset at spacing 0.5 on both axes gives 25. A NaN length leaves the label empty.
        /// </summary>
        private void Calculate() {
            var calibrationParams = Image.GetCalibration(_points[0]);
            var r = Math.Sqrt(Math.Pow((_points[0].X - _points[1].X) * calibrationParams.PixelSpacingX, 2) + Math.Pow((_points[0].Y - _points[1].Y) * calibrationParams.PixelSpacingY, 2));
            MeasureEvent(MeasureId, 0, Math.Round(r, 2), calibrationParams.Unit);
            _text.Text = double.IsNaN(r) ? "" : r.ToString("F2") + calibrationParams.Unit;
        }

        public void SetEnd(Point point) {
            _points[1] = point;
            Calculate();
            // The label is anchored at the start, with a second position 0.001 away in Y on the
            // side opposite the end point. It is right-aligned when the end lies to the right of
            // the start, otherwise left-aligned.
            _text.UpdatePosition(_points[0], new Point(_points[0].X, _points[0].Y + 0.001 * (_points[1].Y > _points[0].Y ? -1 : 1)), _points[1].X > _points[0].X ? AlignmentX.Right : AlignmentX.Left);
        }

        /// <summary>
        /// Valid only when the ends are more than 3 units apart.
        /// </summary>
        public override bool IsValid => (_points[0] - _points[1]).Length > 3;

        public override void Draw(DrawingContext context, Transform transformation) {
            // Regions show while the ruler is being built or while any part of it is selected.
            if (!IsFinished || _selectedBody || _selectedPoint > 0)
                DrawRegions(context, transformation);
            DrawLine(context, transformation, _points, 2, _selectedBody ? SelectColor : LineColor, DashStyles.Solid, KnobsKind.All);
            if (_text != null)
                _text.Draw(context, transformation);
            if (_selectedPoint > 0)
                DrawSelectedPoint(context, transformation, _points[_selectedPoint - 1]);
        }

        public override GraphTool GetSelection() {
            if (_selectedBody || _selectedPoint > 0)
                return this;
            return _text.GetSelection();
        }

        public override bool ResetSelection() {
            var retVal = _selectedBody || _selectedPoint > 0;
            if (retVal) {
                _selectedBody = false;
                _selectedPoint = 0;
            }
            return retVal || _text.ResetSelection();
        }

        public override void MoveSelection(Vector shift) {
            if (_selectedPoint > 0) {
                _points[_selectedPoint - 1] += shift;
                // Dragging one end changes the length, so it is recomputed. A body drag does not
                // call Calculate.
                Calculate();
            }
            else if (_selectedBody) {
                _points[0] += shift;
                _points[1] += shift;
            }
            // The label is anchored at the start point, so it follows body drags and drags of end
            // 1 only.
            if (_selectedBody || _selectedPoint == 1)
                _text.MoveAnchor(shift);
        }

        public override bool Hover(Transform transformation, Point mousePoint) {
            if (IsFinished) {
                // The label wins over the ruler. Otherwise the flags are cleared, so a miss leaves
                // nothing selected.
                if (_text.Hover(transformation, mousePoint))
                    return true;
                _selectedPoint = 0;
                _selectedBody = false;
                // Ends are tested before the line, so a hit near an end picks that end.
                if (PointHovered(transformation, _points[0], mousePoint)) {
                    _selectedPoint = 1;
                    return true;
                }
                if (PointHovered(transformation, _points[1], mousePoint)) {
                    _selectedPoint = 2;
                    return true;
                }
                if (LineHovered(transformation, _points[0], _points[1], mousePoint)) {
                    _selectedBody = true;
                    return true;
                }
            }
            return false;
        }

        public override void TransferDicomObjects(DicomGraphItem container, uint? groupId) {
            DicomStorage.AppendPolyLine(container, _points, groupId);
            _text.TransferDicomObjects(container, groupId);
        }

        /// <summary>
        /// Expects exactly two elements: a polyline with four coordinates and a text.
        /// </summary>
        public static GraphTool Parse(ViewerDicomImage dicom, System.Collections.Generic.List<DicomGraphElement> elements) {
            if (elements.Count != 2)
                return null;
            if (elements.FirstOrDefault(t => t is DicomGraphObject) is DicomGraphObject dicomLine && dicomLine.Points.Length == 4)
                if (elements.FirstOrDefault(t => t is DicomGraphText) is DicomGraphText dicomText) {
                    var rulerTool = new RulerGraphTool(dicom, new Point(dicomLine.Points[0], dicomLine.Points[1]));
                    // The label made by the constructor is replaced with the stored one,
                    // re-parented to this ruler.
                    rulerTool._text = dicomText.CreateGraphTool(dicom) as TextGraphTool;
                    rulerTool._text.Parent = rulerTool;
                    rulerTool._points[1] = new Point(dicomLine.Points[2], dicomLine.Points[3]);
                    rulerTool.Finish();
                    return rulerTool;
                }
            return null;
        }
    }
}
