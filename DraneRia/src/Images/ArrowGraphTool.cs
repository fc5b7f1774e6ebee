using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DraneRia.Layout;

namespace DraneRia.Images
{
    /// <summary>
    /// Containes information about graphical arrow that is placed on the image.
    /// </summary>
    public class ArrowGraphTool : GraphTool
    {
        /// <summary>
        /// Points of the arrow: 0 is the tail, 1 the tip, 2 and 3 the two barb ends, 4 the stored
        /// end point that the tip is copied from.
        /// </summary>
        private Point[] _points;
        /// <summary>
        /// Indicates whether the entire tool is selected.
        /// </summary>
        bool _selectedBody = false;
        /// <summary>
        /// Index of selected point of the tool.
        /// </summary>
        int _selectedPoint = 0;

        /// <summary>
        /// Initiliazes a new instance of <see cref="ArrowGraphTool"/> for specified image.
        /// </summary>
        /// <param name="image">The image which the tool is assigned to.</param>
        /// <param name="startPoint">The first point of the tool to be initialized with.</param>
        public ArrowGraphTool(ViewerDicomSource image, Point startPoint)
            : base(image, AnnotationGroup.Arrow, ToolType.Annotations, ToolElementKind.None, false)
        {
            // All five points start at the same spot, so the arrow has zero length and is not
            // valid until an end point is set.
            this._points = new Point[] { startPoint, startPoint, startPoint, startPoint, startPoint};
        }

        /// <summary>
        /// Gets a name of the tool.
        /// </summary>
        public override string Name
        {
            get
            {
                return "Arrow";
            }
        }

        /// <summary>
        /// Rebuilds the tip and both barbs from the tail and the end point, so it must run after
        /// any change to point 0 or 4.
        /// </summary>
        private void UpdateHead()
        {
            _points[1] = _points[4];

            // Head size scales with the image: a 2500 by 2000 image gives a head length h of 50
            // and a half-width dd of about 16.7.
            double h = Math.Max(Image.Image.Width, Image.Image.Height)/50.0;
            double dd = h / 3;

            Point center;
            // A vertical shaft has no finite slope, so the head center is placed straight along Y,
            // h back from the tip toward the tail.
            if (Math.Abs(_points[1].X - _points[0].X) < 0.0000001)
            {
                center = new Point(_points[0].X, _points[1].Y + h * (_points[1].Y > _points[0].Y ? -1 : 1));
            }
            else
            {
                // Solves the shaft line y = xk*x + xb against a circle of radius h around the tip;
                // the root on the tail side is picked as the head center.
                double xk = (_points[1].Y - _points[0].Y) / (_points[1].X - _points[0].X);
                double xb = _points[0].Y - xk * _points[0].X;
                double xa = 1 + xk * xk;
                double xm = 2 * xk * xb - 2 * _points[1].Y * xk - 2 * _points[1].X;
                double xc = _points[1].X * _points[1].X + _points[1].Y * _points[1].Y - 2 * _points[1].Y * xb + xb * xb - h * h;
                // If tail and tip are closer than h, the discriminant is still non-negative,
                // because the tip always lies on the line inside its own circle.
                double xd = Math.Sqrt(xm * xm - 4 * xa * xc);
                double x = (-xm + ((_points[0].X < _points[1].X) ? (-xd) : xd)) / (2 * xa);
                center = new Point (x, xk * x + xb);
            }

            // A horizontal shaft makes the perpendicular vertical, so the barbs sit straight above
            // and below the head center.
            if (Math.Abs(_points[1].Y - _points[0].Y) < 0.0000001)
            {
                _points[2].X = _points[3].X = center.X;
                _points[2].Y = center.Y - dd;
                _points[3].Y = center.Y + dd;
            }
            else
            {
                // Slope of the line through the head center perpendicular to the shaft; the two
                // circle roots of radius dd give the two barb ends.
                double k = (_points[0].X - _points[1].X) / (_points[1].Y - _points[0].Y);
                double b = center.Y - center.X * k;
                double a = 1 + k * k;
                double m = 2 * k * b - 2 * center.Y * k - 2 * center.X;
                double c = center.X * center.X + center.Y * center.Y - 2 * center.Y * b + b * b - dd * dd;
                double d = Math.Sqrt(m * m - 4 * a * c);
                _points[2].X = (-m + d) / (2 * a);
                _points[2].Y = k * _points[2].X + b;
                _points[3].X = (-m - d) / (2 * a);
                _points[3].Y = k * _points[3].X + b;
            }
        }

        /// <summary>
        /// Sets the end point of the arrow.
        /// </summary>
        public void SetEnd(Point point)
        {
            _points[4] = point;
            UpdateHead();
        }

        /// <summary>
        /// Checks whether tool placed corretly on the image.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                // Arrows with a shaft of 3 image units or less are treated as accidental clicks.
                return (_points[0] - _points[1]).Length > 3;
            }
        }
        
        /// <summary>
        /// Draws the tool on the <see cref="DrawingContext"/> with specified transformation.
        /// </summary>
        /// <param name="context"><see cref="DrawingContext"/> to draw tool on.</param>
        /// <param name="transformation"><see cref="Transform"/> applieable for the tool.</param>
        public override void Draw(DrawingContext context, Transform transformation)
        {
            // The five points are drawn as one polyline in the order tail, tip, barb, barb, end
            // point, so the end point also closes the head.
            DrawLine(context, transformation, _points, 5, _selectedBody ? SelectColor : LineColor, DashStyles.Solid, KnobsKind.Ends);
            if (_selectedPoint > 0)
            {
                // _selectedPoint is 1-based, and 0 means no point is selected.
                DrawSelectedPoint(context, transformation, _points[_selectedPoint - 1]);
            }
        }

        /// <summary>
        /// Gets the most nested subtool currently selected, if any. 
        /// </summary>
        public override GraphTool GetSelection()
        {
            return (_selectedBody || _selectedPoint > 0) ? this : null;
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
            return res;
        }

        /// <summary>
        /// Moves the tool or the selected point of the tool on spceified distance.
        /// </summary>
        /// <param name="shift"><see cref="Vector"/> to shift the tool or the selected point of the tool with.</param>
        public override void MoveSelection(Vector shift)
        {
            if (_selectedPoint > 0)
            {
                // Only points 0 and 4 can be selected by Hover; after either one moves, the head
                // is rebuilt from them.
                _points[_selectedPoint - 1] += shift;
                UpdateHead();
            }
            else if (_selectedBody)
            {
                // When the whole arrow moves, every point shifts by the same vector, so the head
                // does not need to be rebuilt.
                for (int i = 0; i < this._points.Length; i++)
                {
                    _points[i] += shift;
                }
            }
        }

        /// <summary>
        /// Detects whether tool is hovered with mouse with speicifed transformation applied and indicates the result. Updates the selection for the tool accordingly.
        /// </summary>
        /// <param name="transformation"><see cref="Transform"/> applicable for the tool.</param>
        /// <param name="mousePoint">Mouse position within the editor.</param>
        public override bool Hover(Transform transformation, Point mousePoint)
        {
            if (this.IsFinished)
            {
                _selectedPoint = 0;
                _selectedBody = false;

                if (PointHovered(transformation, _points[0], mousePoint))
                {
                    _selectedPoint = 1;
                    return true;
                }
                else if (PointHovered(transformation, _points[4], mousePoint))
                {
                    // Index 5 selects point 4, which is the end point that the tip follows.
                    _selectedPoint = 5;
                    return true;
                }
                else
                {
                    for (int i = 1; i < this._points.Length; i++)
                    {
                        if (LineHovered(transformation, _points[i - 1], _points[i], mousePoint))
                        {
                            this._selectedBody = true;
                            return true;
                        }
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
            DicomStorage.AppendPolyLine(container, this._points, groupId);
        }

        /// <summary>
        /// Parses <see cref="ArrowGraphTool"/> from the list of DICOM graphical elements.
        /// </summary>
        /// <param name="dicom">The image which the tool is assigned to.</param>
        /// <param name="elements">List of <see cref="DicomGraphElement"/> that stores the tool.</param>
        public static GraphTool Parse(ViewerDicomImage dicom, List<DicomGraphElement> elements)
        {
            if (elements.Count == 1 && elements[0] is DicomGraphObject)
            {
                DicomGraphObject obj = elements[0] as DicomGraphObject;
                // Ten values are five X,Y pairs, the same layout TransferDicomObjects writes; the
                // head is rebuilt from the tail and the tip.
                if (obj.Type == DicomGraphType.POLYLINE && obj.Points.Length == 10)
                {
                    ArrowGraphTool tool = new ArrowGraphTool(dicom, new Point(obj.Points[0], obj.Points[1]));
                    tool.SetEnd(new Point(obj.Points[2], obj.Points[3]));
                    tool.Finish();
                    return tool;
                }
            }

            return null;
        }
    }
}
