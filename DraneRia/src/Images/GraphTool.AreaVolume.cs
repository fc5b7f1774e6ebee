/*
 * Measures a length, an area and a volume derived from them, using a base line and a freehand
 * contour. The user first drags a base line (points 0 and 1). NextStep then rebuilds the list into
 * a length line and a contour, AddPoint and SetPoint extend or move the trailing contour vertex,
 * and Finish trims it. Each change runs UpdateMaxLine and/or Calculate, which send values through
 * MeasureEvent and write them into the child TextGraphTool label. Parse rebuilds a finished tool
 * from a stored polyline and text, in the point order that TransferDicomObjects writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Media;

using DraneRia.Layout;

namespace DraneRia.Images
{
    public class AreaVolumeGraphTool : GraphTool
    {
        /// <summary>
        /// Layout once LineExists: [0] is the contour point farthest from [1], [1] is the midpoint
        /// of the base line, [2]..[Count-2] is the contour running from one base end to the other,
        /// and [Count-1] is a copy of [1]. Before that, only [0] and [1] are used, as the base
        /// line.
        /// </summary>
        private List<Point> _points;
        private TextGraphTool _text;

        private bool _selectedBody;
        /// <summary>
        /// One-based index of the hovered contour vertex; 0 means none.
        /// </summary>
        private int _selectedPoint;

        /// <summary>
        /// Read once at the start point, so every later measurement uses the calibration found at
        /// that spot.
        /// </summary>
        private CalibrationParams _param;

        public AreaVolumeGraphTool(ViewerDicomSource image, Point startPoint)
            : base(image, AnnotationGroup.AreaVolume, ToolType.Measurement, ToolElementKind.AreaVolumeTool, false)
        {
            _points = new List<Point> { startPoint, startPoint };

            _param = Image.GetCalibration(startPoint);

            _text = new TextGraphTool(Image, string.Empty, this, startPoint, startPoint, AlignmentX.Center);
        }

        public override string Name { get { return "Area Volume"; } }

        /// <summary>
        /// True once NextStep has grown the list past five points, or once the tool is finished.
        /// </summary>
        public bool LineExists { get { return IsFinished || (_points.Count > 5); } }

        public void AddPoint(Point point)
        {
            if (LineExists)
            {
                int i = _points.Count;
                // A new vertex is added only when the current trailing vertex [Count-3] is more
                // than 3 units from the one before it; otherwise the trailing vertex just follows
                // the mouse. E.g. with 6 points, if [3] is 5 units from [2], the point is inserted
                // at 4, ahead of the base end and the closing midpoint, and becomes the new
                // trailing vertex.
                if ((_points[i - 3] - _points[i - 4]).Length > 3)
                {
                    _points.Insert(i - 2, point);
                    Console.WriteLine("Insert Point");
                }
                else
                {
                    _points[i - 3] = point;
                }
                Calculate();
            }
            else
            {
                // Still drawing the base line, so only its end follows the mouse.
                _points[1] = point;
            }
        }

        public override void Finish()
        {
            base.Finish();
            int n = _points.Count;
            if (n > 5)
            {
                // Drops a trailing vertex left within 3 units of its predecessor, the same test
                // AddPoint uses.
                if ((_points[n - 3] - _points[n - 4]).Length <= 3)
                {
                    _points.RemoveAt(n - 3);
                }
                UpdateMaxLine();
                Calculate();
            }
        }

        private void Calculate()
        {
            double area = 0;
            // Area stays 0 until the contour exists.
            if (_points.Count > 5)
            {
                for (int i = 2; i < _points.Count - 1; ++i)
                {
                    // Shoelace sum over the contour edges, scaled to calibrated units. The
                    // statement after the loop closes the polygon from Count-2 back to point 1.
                    area += (_points[i].X - _points[i - 1].X) * (_points[i].Y + _points[i - 1].Y) * _param.PixelSpacingX * _param.PixelSpacingY / 2;
                }
                // Worked example with unit spacing: midpoint (5,0), contour (10,0),(5,8),(0,0).
                // The loop terms are 0, -20 and -20, the closing term is 0, so the sum is -40 and
                // the area is 40; Abs makes the result independent of tracing direction.
                area = Math.Abs(area + (_points[1].X - _points[_points.Count - 2].X) * (_points[1].Y + _points[_points.Count - 2].Y) * 
                    _param.PixelSpacingX * _param.PixelSpacingY / 2);
            }

            // Length runs from the farthest contour point [0] to the base midpoint [1], with each
            // axis scaled by its own pixel spacing.
            double length = Math.Sqrt(Math.Pow((_points[0].X - _points[1].X) * _param.PixelSpacingX, 2) + 
                Math.Pow((_points[0].Y - _points[1].Y) * _param.PixelSpacingY, 2));

            // With the example above (area 40, length 8), volume = 0.85 * 1600 / 8 = 170. A zero
            // length gives Infinity or NaN from the double division rather than an exception.
            double volume = 0.85 * Math.Pow(area, 2) / length;

            // Indexes 0 to 2 identify length, area and volume to MeasureEvent listeners; index 3
            // is the volume index computed below.
            MeasureEvent(MeasureId, 0, Math.Round(length, 2), _param.Unit);
            MeasureEvent(MeasureId, 1, Math.Round(area, 2), _param.Unit + "2");
            MeasureEvent(MeasureId, 2, Math.Round(volume, 2), _param.Unit + "3");

            string txt = "Length: " + length.ToString("N") + _param.Unit + "\nArea: " + area.ToString("N") + _param.Unit + "2\nVolume: " + volume.ToString("N") + _param.Unit + "3";
            // The 0.001 limits skip the index when weight or size is missing or zero.
            if (Image.SUVInfo.PatientWeight > 0.001 && Image.SUVInfo.PatientSize > 0.001)
            {
                // E.g. weight 90 and size 1.6 give sqrt(144 / 36) = 2, so the reported index is
                // half the volume.
                double bsa = Math.Sqrt(Image.SUVInfo.PatientWeight * Image.SUVInfo.PatientSize / 36.0);
                MeasureEvent(MeasureId, 3, Math.Round(volume / bsa, 2), _param.Unit);
                txt += "\nV idx:" + (volume / bsa).ToString("N") + _param.Unit;
            }


            _text.Text = txt;
        }

        public void NextStep(Point point)
        {
            // Turns the base line [p0,p1] into [p0,p1,p1,point,p0,point]: p1 starts the contour,
            // point is its first free vertex and p0 ends it. UpdateMaxLine then overwrites [0],
            // [1] and the last slot.
            _points.Add(_points[1]);
            _points.Add(point);
            _points.Add(_points[0]);
            _points.Add(point);
            UpdateMaxLine();
        }

        private void UpdateMaxLine()
        {
            // Sets [1] to the midpoint of the contour's two ends ([2] and [Count-2]), copies it to
            // the closing slot, and sets [0] to the contour vertex farthest from it. Example: ends
            // (10,0) and (0,0) with vertex (5,8) give midpoint (5,0) and farthest point (5,8), so
            // the length is 8.
            int n = _points.Count;
            _points[1] = new Point()
            {
                X = _points[n - 2].X + (_points[2].X - _points[n - 2].X) / 2,
                Y = _points[n - 2].Y + (_points[2].Y - _points[n - 2].Y) / 2
            };
            _points[n - 1] = _points[1];

            Point maxPoint = _points[1];
            double dist = 0;
            for(int i = 2; i < n - 1; ++i)
            {
                double d = Math.Sqrt(Math.Pow(_points[1].X - _points[i].X, 2) + Math.Pow(_points[1].Y - _points[i].Y, 2));
                if(dist < d)
                {
                    dist = d;
                    maxPoint = _points[i];
                }
            }

            _points[0] = maxPoint;
            // Once finished, only the anchor follows, so a label the user has moved stays in
            // place. While drawing, the text point sits 0.001 below the anchor, which is close
            // enough that the leader line stays hidden.
            if (IsFinished)
            {
                _text.SetAnchor(_points[1]);
            }
            else
            {
                _text.UpdatePosition(_points[1], new Point(_points[1].X, _points[1].Y + 0.001),
                    _points[1].Y < _points[2].Y ? AlignmentX.Right : AlignmentX.Left);
            }
        }

        public void SetPoint(Point point)
        {
            if (LineExists)
            {
                // [Count-3] is the trailing contour vertex, just before the base end at [Count-2].
                _points[_points.Count - 3] = point;
                UpdateMaxLine();
                Calculate();
            }
            else
            {
                _points[1] = point;
            }
        }

        public override bool IsValid
        {
            get
            {
                if (!LineExists)
                {
                    // Before the contour exists, the base line must be longer than 3 units for the
                    // tool to count as valid.
                    return (_points[0] - _points[1]).Length > 3;
                }
                return true;
            }
        }

        public override void Draw(DrawingContext context, Transform transformation)
        {
            if (!IsFinished)
            {
                DrawRegions(context, transformation);
            }

            int n = _points.Count;
            // The whole list is drawn as one polyline, so it shows the length line [0]-[1], then
            // the contour, then its closing midpoint.
            DrawLine(context, transformation, _points, n, _selectedBody ? SelectColor : LineColor, DashStyles.Solid, LineExists ? KnobsKind.Ends : KnobsKind.Start);

            _text.Draw(context, transformation);

            if (_selectedPoint > 0)
            {
                // _selectedPoint is one-based, hence the - 1.
                DrawSelectedPoint(context, transformation, _points[_selectedPoint - 1]);
            }
        }

        public override GraphTool GetSelection()
        {
            if(_selectedBody || _selectedPoint > 0)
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
                // Moving a vertex can move a contour end, so the midpoint, the farthest point and
                // the values are all recomputed. A whole-body shift changes none of them, so no
                // recalculation is needed.
                _points[_selectedPoint - 1] += shift;
                UpdateMaxLine();
                Calculate();
            }
            else if (_selectedBody)
            {
                for (int i = 0; i < _points.Count; ++i)
                {
                    _points[i] += shift;
                }
            }

            if (_selectedBody || _selectedPoint == 1)
            {
                _text.MoveAnchor(shift);
            }
        }

        public override bool Hover(Transform transformation, Point mousePoint)
        {
            // Hit tests run only on a finished tool: the label takes priority, then vertices, then
            // edges.
            if (IsFinished)
            {
                if (_text.Hover(transformation, mousePoint))
                {
                    return true;
                }

                _selectedPoint = 0;
                _selectedBody = false;

                // Check on points
                for (int i = 2; i < _points.Count - 1; ++i)
                {
                    // Only contour vertices [2]..[Count-2] can be picked; [0], [1] and the closing
                    // copy are derived from them.
                    if (PointHovered(transformation, _points[i], mousePoint))
                    {
                        _selectedPoint = i + 1;
                        return true;
                    }
                }

                // Check on lines
                for (int i = 1; i < _points.Count; ++i)
                {
                    // The edges tested include the length line [0]-[1].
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
            // Writes the list in the same order that Parse reads it back.
            DicomStorage.AppendPolyLine(container, _points.ToArray(), groupId);
            _text.TransferDicomObjects(container, groupId);
        }

        public static GraphTool Parse(ViewerDicomImage dicom, List<DicomGraphElement> elements)
        {
            if (elements.Count == 2)
            {
                DicomGraphObject graphObject = elements.FirstOrDefault(t => t is DicomGraphObject) as DicomGraphObject;
                // More than 11 coordinates means at least six points, the count LineExists
                // requires.
                if (graphObject != null && graphObject.Points.Length > 11)
                {
                    DicomGraphText text = elements.FirstOrDefault(t => t is DicomGraphText) as DicomGraphText;
                    if (text != null)
                    {
                        // Coordinates are stored as x,y pairs; the integer division drops an odd
                        // trailing value.
                        int n = graphObject.Points.Length / 2;
                        List<Point> points = new List<Point>(n);
                        for (int i = 0; i < n; ++i)
                        {
                            points.Add(new Point(graphObject.Points[i * 2], graphObject.Points[i * 2 + 1]));
                        }

                        // The constructor needs a start point for its calibration lookup;
                        // [Count-2] is the base end of the stored contour.
                        var result = new AreaVolumeGraphTool(dicom, points[points.Count - 2]);
                        // Finish runs while the list still has only two points, so it trims and
                        // recalculates nothing. The stored points and text then replace the
                        // constructor's without calling Calculate, so the saved label text is kept
                        // as stored.
                        result.Finish();
                        result._text = text.CreateGraphTool(dicom) as TextGraphTool;
                        result._text.Parent = result;
                        result._points = points;

                        return result;
                    }
                }
            }
            return null;
        }
    }
}
