using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DraneRia.Layout;

namespace DraneRia.Images
{
    /// <summary>
    /// Contains information about CEA tool that can be placed on the image.
    /// </summary>
    /// <remarks>
    /// Contains a list of <see cref="Point"/> as a keypoints of tool (defining straightlines, angles).
    /// </remarks>
    public class CenterEdgeAngleGraphTool : GraphTool
    {
        /// <summary>
        /// Points: 0 and 1 are the two centers, 2 and 3 the edge points, 4-5 the base line, 6-7 and
        /// 8-9 the perpendiculars through points 0 and 1.
        /// </summary>
        private Point[] _points;
        private Rect _drawRect;
        /// <summary>
        /// Margin of 1/150 of the image height; lines are clipped to the image or to the region
        /// under the start point, shrunk by this margin.
        /// </summary>
        private int _dsize;
        private TextGraphTool[] _texts = new TextGraphTool[2];
        /// <summary>
        /// Indicates whether the entire tool is selected.
        /// </summary>
        private bool _selectedBody = false;
        /// <summary>
        /// Index of selected point of the tool.
        /// </summary>
        private int _selectedPoint = 0;

        /// <summary>
        /// Initiliazes a new instance of <see cref="CenterEdgeAngleGraphTool"/> for specified image.
        /// </summary>
        /// <param name="image">The image which the tool is assigned to.</param>
        /// <param name="startPoint">The first point of the tool to be initialized with.</param>
        public CenterEdgeAngleGraphTool(ViewerDicomSource image, Point startPoint)
            : base(image, AnnotationGroup.CenterEdgeAngle, ToolType.Measurement, ToolElementKind.CenterEdgeAngleTool, false)
        {
            this._points = new Point[] { startPoint, startPoint, startPoint, startPoint, startPoint, startPoint, startPoint, startPoint, startPoint, startPoint };
            this.Step = 1;

            DicomRegion r = Image.RegionList!=null ? Image.RegionList.GetPointRegion(_points[0].X, _points[0].Y) : null;
            _dsize = Image.Height / 150;
            _drawRect = r != null ?
                new Rect(r.Rect.X +_dsize, r.Rect.Y +_dsize, r.Rect.Width - 2*_dsize, r.Rect.Height - 2 * _dsize): new Rect(_dsize, _dsize, Image.Width - 2 * _dsize, Image.Height - 2 * _dsize) ;
        }

        /// <summary>
        /// Gets a name of the tool.
        /// </summary>
        public override string Name
        {
            get { return "Center Edge Angle"; }
        }

        /// <summary>
        /// Gets the current step of tool editing or drawing.
        /// </summary>
        public int Step { get; private set; }

        /// <summary>
        /// Clips a point on y = k*x + b to the top or bottom of _drawRect; this needs k to be
        /// non-zero, and the callers check that first.
        /// </summary>
        private Point GetEndPoint(double x, double k, double b)
        {
            double y = k * x + b;
            if(y<_drawRect.Top)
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
            Point point = _points[p0];
            _points[p0] = _points[p1];
            _points[p1] = point;
        }

        /// <summary>
        /// Advances tool to the next step of drawing or editing.
        /// </summary>
        /// <param name="point">A position of the mouse on the image used to initializ the keypount of the next step.</param>
        public void NextStep(Point point)
        {
            // After the two centers are placed, they are ordered left to right (top to bottom on a
            // tie), so text 0 and angle 0 always belong to the left center.
            if (Step == 2 && (_points[0].X > _points[1].X || (_points[0].X == _points[1].X && _points[0].Y > _points[1].Y)))
            {
                ChangePoints(0, 1);
            }

            Step++;
            if (Step == 3)
            {
                // Step 3 starts the first angle, so the perpendiculars must exist before it is
                // measured.
                SetPerpendiculars();
            }
            else if (Step == 5)
            {
                this.Finish();
                return;
            }

            if(Step>2)
            {
                // Each angle step, 3 and 4, gets its own text label at index Step - 3.
                _texts[Step - 3] = new TextGraphTool(Image, string.Empty, this, this._points[0], this._points[0], System.Windows.Media.AlignmentX.Left);
            }

            SetEnd(point);
        }

        public void SetPerpendiculars()
        {
            if (Math.Abs(_points[1].Y - _points[0].Y) < 0.0000001)
            {
                _points[6] = new Point(_points[0].X, _drawRect.Top);
                _points[7] = new Point(_points[0].X, _drawRect.Bottom);
                _points[8] = new Point(_points[1].X, _drawRect.Top);
                _points[9] = new Point(_points[1].X, _drawRect.Bottom);
            }
            else if(Math.Abs(_points[1].X - _points[0].X) < 0.0000001)
            {
                _points[6] = new Point(_drawRect.Right, _points[0].Y);
                _points[7] = new Point(_drawRect.Left, _points[0].Y);
                _points[8] = new Point(_drawRect.Right, _points[1].Y);
                _points[9] = new Point(_drawRect.Left, _points[1].Y);
            }
            else
            {
                // Slope perpendicular to the base line; the two cases above handle the horizontal
                // and vertical base lines, where this would divide by zero.
                double k = -1/((_points[1].Y - _points[0].Y) / (_points[1].X - _points[0].X));
                double b = _points[0].Y - k * _points[0].X;
                _points[6] = GetEndPoint(_drawRect.Left, k, b);
                _points[7] = GetEndPoint(_drawRect.Right, k, b);
                // Endpoints are ordered by Y, so point 6 or 8 is always the upper end, the one the
                // angle is measured from.
                if(_points[6].Y>_points[7].Y)
                {
                    ChangePoints(6, 7);
                }

                b = _points[1].Y - k*_points[1].X;
                _points[8] = GetEndPoint(_drawRect.Left, k, b);
                _points[9] = GetEndPoint(_drawRect.Right, k, b);
                if (_points[8].Y > _points[9].Y)
                {
                    ChangePoints(8, 9);
                }
            }
        }

        private void Calculate(int idx)
        {
            // The angle lies between the upper end of this center's perpendicular and its edge
            // point, measured at the center.
            Point v1 = new Point(_points[6 + idx * 2].X - _points[idx].X, _points[6 + idx * 2].Y - _points[idx].Y);
            Point v2 = new Point(_points[idx + 2].X - _points[idx].X, _points[idx + 2].Y - _points[idx].Y);


            double angle = (Math.Acos((v1.X * v2.X + v1.Y * v2.Y) / (Math.Sqrt(v1.X * v1.X + v1.Y * v1.Y) * Math.Sqrt(v2.X * v2.X + v2.Y * v2.Y))))*180/Math.PI;
            this.MeasureEvent(MeasureId, idx, Math.Round(angle, 1), "°");
            // A zero-length vector makes the angle NaN; the label is then blank, but the NaN value
            // is still sent to MeasureEvent.
            _texts[idx].Text = double.IsNaN(angle) ? string.Empty : string.Format("{0:F1}°", angle);
        }

        private void UpdateBaseLine()
        {
            if (Math.Abs(_points[1].Y - _points[0].Y) < 0.0000001)
            {
                _points[4] = new Point(_drawRect.X, _points[0].Y);
                _points[5] = new Point(_drawRect.Right, _points[0].Y);
            }
            else if(Math.Abs(_points[1].X - _points[0].X) < 0.0000001)
            {
                _points[4] = new Point(_points[0].X, _drawRect.Top);
                _points[5] = new Point(_points[0].X, _drawRect.Bottom);
            }
            else
            {
                double k = (_points[1].Y - _points[0].Y) / (_points[1].X - _points[0].X);
                // Y-intercept of the line through points 0 and 1.
                double b = (_points[1].X * _points[0].Y - _points[0].X * _points[1].Y) / (_points[1].X - _points[0].X);
                _points[4] = GetEndPoint(_drawRect.Left, k, b);
                _points[5] = GetEndPoint(_drawRect.Right, k, b);
            }
        }

        /// <summary>
        /// Sets the last point of the tool.
        /// </summary>
        public void SetEnd(Point point)
        {
            if (IsFinished)
            {
                return;
            }

            // Step is 1-based, so it sets the point being placed: the first or second center, then
            // the first or second edge point.
            _points[Step - 1] = point;

            if (Step == 2)
            {
                UpdateBaseLine();
            }
            else if (Step > 2)
            {
                int idx = Step - 3;
                Calculate(idx);
                // The second point is offset by 0.001 in Y, only to set the label direction away
                // from the edge point.
                _texts[idx].UpdatePosition(this._points[idx], new Point(this._points[idx].X, this._points[idx].Y + 0.001 * (_points[idx+2].Y > _points[idx].Y ? -1 : 1)), _points[idx + 2].X > _points[idx].X ? AlignmentX.Right : AlignmentX.Left);
            }
        }

        /// <summary>
        /// Checks whether tool placed corretly on the image.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                // During step 1 only one point exists, so the tool counts as valid until the base
                // line is started.
                return this.Step == 1  || (_points[0] - _points[1]).Length > 3;
            }
        }

        private void DrawAngle(DrawingContext context, Transform transformation, int idx)
        {
            DrawLine(context, transformation, new Point[] { _points[idx], _points[idx+2] }, 2, this._selectedBody ? SelectColor : LineColor, DashStyles.Solid, KnobsKind.Ends);
            _texts[idx].Draw(context, transformation);

        }

        private void DrawTarget(DrawingContext context, Transform transformation, Point point)
        {
            for (int i = 0; i < 5; i++)
            {
                // Ring spacing of 15 screen pixels, converted to image units at the current zoom.
                int d = (int)(15 / Math.Sqrt(transformation.Value.M11 * transformation.Value.M11 + transformation.Value.M12 * transformation.Value.M12));
                DrawEllipse(context, transformation, new Point(point.X - (i + 1) * d, point.Y - (i + 1) * d), new Point(point.X + (i + 1) * d, point.Y + (i + 1) * d), BuildColor);
            }
        }
        /// <summary>
        /// Draws the object on the <see cref="DrawingContext"/> with specified transformation.
        /// </summary>
        /// <param name="context"><see cref="DrawingContext"/> to draw tool on.</param>
        /// <param name="transformation"><see cref="Transform"/> applieable for the tool.</param>
        public override void Draw(DrawingContext context, Transform transformation)
        {
            if (!IsFinished)
            {
                DrawTarget(context, transformation, _points[Step - 1]);
            }

            if (Step > 1)
            {
                DrawLine(context, transformation, new Point[] { _points[4], _points[5] }, 2, this._selectedBody ? SelectColor : LineColor, DashStyles.Solid, KnobsKind.None);
                if(!IsFinished && Step<3)
                {
                    DrawLine(context, transformation, new Point[] { _points[0] }, 1, BuildColor, DashStyles.Solid, KnobsKind.Ends);
                }
                if (Step > 2)
                {
                    DrawLine(context, transformation, new Point[] { _points[6], _points[7] }, 2, this._selectedBody ? SelectColor : LineColor, DashStyles.Solid, KnobsKind.None);
                    DrawLine(context, transformation, new Point[] { _points[8], _points[9] }, 2, this._selectedBody ? SelectColor : LineColor, DashStyles.Solid, KnobsKind.None);
                    DrawAngle(context, transformation, 0);
                    if (Step > 3)
                    {
                        DrawAngle(context, transformation, 1);
                    }
                }
            }

            if (this._selectedPoint > 0)
            {
                DrawSelectedPoint(context, transformation, _points[_selectedPoint - 1]);
            }
        }

        /// <summary>
        /// Gets the most nested subtool currently selected, if any. 
        /// </summary>
        public override GraphTool GetSelection()
        {
            if(_selectedBody || _selectedPoint>0)
            {
                return this;
            }

            // The label texts can be selected on their own when the tool itself is not selected.
            return _texts[0].GetSelection() ?? _texts[1].GetSelection();
        }

        /// <summary>
        /// Resets any selection made for the tool and indicates whethe there was a selection.
        /// </summary>
        public override bool ResetSelection()
        {
            var res = _selectedBody || _selectedPoint > 0;
            if (res)
            {
                _selectedBody = false;
                _selectedPoint = 0;
            }

            return res || _texts[0].ResetSelection() || _texts[1].ResetSelection();
        }

        /// <summary>
        /// Moves the tool or the selected point of the tool on spceified distance.
        /// </summary>
        /// <param name="shift"><see cref="Vector"/> to shift the tool or the selected point of the tool with.</param>
        public override void MoveSelection(Vector shift)
        {
            if (_selectedPoint > 0)
            {
                this._points[_selectedPoint - 1] += shift;
                // The base line and the perpendiculars are rebuilt before the angles, so a moved
                // center's angles are measured against the guides that follow it.
                UpdateBaseLine();
                SetPerpendiculars();
                // Moving edge point 3 (point 4) leaves angle 0 unchanged, and moving edge point 2
                // (point 3) leaves angle 1 unchanged; a moved center affects both.
                if (_selectedPoint != 4)
                {
                    Calculate(0);
                }
                if (_selectedPoint != 3)
                {
                    Calculate(1);
                }
            }
            else if (_selectedBody)
            {
                for (int i = 0; i<_points.Length; i++)
                {
                    _points[i] += shift;
                }
                UpdateBaseLine();
                SetPerpendiculars();

            }

            // Labels are anchored at the centers, so they follow when a center or the whole tool
            // moves.
            if(_selectedBody || _selectedPoint == 1)
            {
                _texts[0].MoveAnchor(shift);
            }

            if (_selectedBody || _selectedPoint == 2)
            {
                _texts[1].MoveAnchor(shift);
            }
        }

        /// <summary>
        /// Detects whether tool is hovered with mouse with speicifed transformation applied and indicates the result. Updates the selection for the tool accordingly.
        /// </summary>
        /// <param name="transformation"><see cref="Transform"/> applicable for the tool.</param>
        /// <param name="mousePoint">Mouse position within the editor.</param>
        public override bool Hover(Transform transformation, Point mousePoint)
        {
            if (IsFinished)
            {
                if(_texts[0].Hover(transformation, mousePoint))
                {
                    return true;
                }

                if (_texts[1].Hover(transformation, mousePoint))
                {
                    return true;
                }

                _selectedPoint = 0;
                _selectedBody = false;

                // Only the two centers and the two edge points can be dragged; the guide lines are
                // derived from them.
                for (int i = 0; i < 4; i++)
                {
                    if (PointHovered(transformation, _points[i], mousePoint))
                    {
                        _selectedPoint = i + 1;
                        return true;
                    }
                }

                for (int i = 0; i < 5; i++)
                {
                    // Indices i = 0,1 test the angle legs 0-2 and 1-3; i = 2,3,4 test the pairs
                    // 4-5, 6-7 and 8-9.
                    if (LineHovered(transformation, _points[i < 2 ? i : i * 2], _points[i < 2 ? i+2 : i * 2 + 1], mousePoint))
                    {
                        _selectedBody = true;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Transfers the tool to the DICOM items container.
        /// </summary>
        /// <param name="container">DICOM items container to transfer the tool to.</param>
        /// <param name="groupId">Adital flags value.</param>
        public override void TransferDicomObjects(DicomGraphItem container, uint? groupId)
        {
            // The write order is base line, two perpendiculars, two angle legs, then the texts;
            // Parse relies on this order.
            DicomStorage.AppendPolyLine(container, new Point[] { _points[4], _points[5] }, groupId);
            DicomStorage.AppendPolyLine(container, new Point[] { _points[6], _points[7] }, groupId);
            DicomStorage.AppendPolyLine(container, new Point[] { _points[8], _points[9] }, groupId);
            for (int i = 0; i < 2; i++)
            {
                DicomStorage.AppendPolyLine(container, new Point[] { _points[i], _points[i + 2] }, groupId);
                _texts[i].TransferDicomObjects(container, groupId);
            }
        }

        /// <summary>
        /// Parses <see cref="CenterEdgeAngleGraphTool"/> from the list of DICOM graphical elements.
        /// </summary>
        /// <param name="dicom">The image which the tool is assigned to.</param>
        /// <param name="elements">List of <see cref="DicomGraphElement"/> that stores the tool.</param>
        public static GraphTool Parse(ViewerDicomImage dicom, List<DicomGraphElement> elements)
        {
            if (elements.Count == 7)
            {
                // Each line is one X,Y pair per end, which gives four values.
                var polylines = elements.OfType<DicomGraphObject>().Where(t => t.Points.Length == 4).ToArray();
                var texts = elements.OfType<DicomGraphText>().ToArray();
                if(polylines.Length == 5 && texts.Length == 2)
                {
                    CenterEdgeAngleGraphTool tool = new CenterEdgeAngleGraphTool(dicom, new Point());
                    for (int i = 0; i < 5; i++)
                    {
                        Point p0 = new Point(polylines[i].Points[0], polylines[i].Points[1]);
                        Point p1 = new Point(polylines[i].Points[2], polylines[i].Points[3]);
                        if(i<3)
                        {
                            tool._points[i * 2 + 4] = p0;
                            tool._points[i * 2 + 5] = p1;
                        }
                        else
                        {
                            // Polylines 3 and 4 are the angle legs: center i - 3 to edge point i -
                            // 1.
                            tool._points[i - 3] = p0;
                            tool._points[i - 1] = p1;
                        }
                    }

                    for (int i = 0; i < 2; i++)
                    {
                        tool._texts[i] = (texts[i].CreateGraphTool(dicom) as TextGraphTool);
                        tool._texts[i].Parent = tool;
                    }

                    // Step 5 marks the tool as fully built, so SetEnd ignores further input.
                    tool.Step = 5;
                    tool.Finish();
                    return tool;
                }
            }

            return null;
        }
    }

}
