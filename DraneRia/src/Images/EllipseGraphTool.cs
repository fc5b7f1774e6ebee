/*
 * Draws an ellipse as two axes held in four points: indices 0 and 1 form one axis, 2 and 3 the
 * other. While drawing, points 0 and 1 are the corners of a bounding box set by SetRightBottom,
 * and Finish turns that box into a horizontal and a vertical axis through its middle. After that,
 * Hover picks an axis endpoint, the outline or the optional centre cross, and MoveSelection either
 * shifts all points or moves one endpoint and rebuilds the other axis perpendicular to it through
 * UpdateAxis.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace DraneRia.Images
{
	public class EllipseGraphTool : GraphTool
	{
		private Point[] _points;

		private bool _selectedBody = false;
		private int _selectedPoint = 0;

		public EllipseGraphTool(ViewerDicomSource image, Point topLeft, Point bottomRight, bool isFinished)
			: base(image, AnnotationGroup.None, ToolType.Annotations, Layout.ToolElementKind.None, isFinished)
		{
			// Points 2 and 3 are placeholders until Finish fills them.
			_points = new Point[] { topLeft, bottomRight, new Point(), new Point() };
		}

		public EllipseGraphTool(ViewerDicomSource image, Point axis0B, Point axis0E, Point axis1B, Point axis1E)
			: base(image, AnnotationGroup.None, ToolType.Annotations, Layout.ToolElementKind.None, true)
		{
			_points = new Point[] { axis0B, axis0E, axis1B, axis1E };
		}

		public override string Name
		{
			get
			{
				return "Ellipse";
			}
		}

		private void UpdateAxis(int axis)
		{
			// Keeps the other axis's half-length r and recentres it, perpendicular, on the
			// midpoint of the moved axis; a NaN r becomes 0.
			var pointB = _points[axis * 2];
			var pointE = _points[axis * 2 + 1];
			var otherB = _points[((axis + 1) % 2) * 2];
			var otherE = _points[((axis + 1) % 2) * 2 + 1];

			var centerX = pointB.X + (pointE.X - pointB.X) / 2;
			var centerY = pointB.Y + (pointE.Y - pointB.Y) / 2;
			var r = (otherB - otherE).Length / 2;
			if (double.IsNaN(r))
			{
				r = 0;
			}
			// Horizontal and vertical cases are handled directly; the 1e-7 tolerance keeps the
			// slope below from dividing by a near-zero dy.
			if (Math.Abs(pointE.Y - pointB.Y) < 1e-7)
			{
				otherB.X = otherE.X = centerX;
				otherB.Y = centerY - r;
				otherE.Y = centerY + r;
			}
			else if (Math.Abs(pointE.X - pointB.X) < 1e-7)
			{
				otherB.X = centerX - r;
				otherE.X = centerX + r;
				otherB.Y = otherE.Y = centerY;
			}
			else
			{
				// Solves the line y = a·x + b through the centre, slope −dx/dy, against a circle
				// of radius r around the centre; the two roots are the new endpoints. E.g. moved
				// axis (0,0)-(4,4) with r = √2 gives a = −1, b = 4, roots x = 3 and 1, so (3,1)
				// and (1,3).
				var a = (pointB.X - pointE.X) / (pointE.Y - pointB.Y);
				var b = centerY - centerX * a;
				var a2 = 1 + a * a;
				var b2 = 2 * a * b - 2 * centerY * a - 2 * centerX;
				var c2 = centerX * centerX + centerY * centerY - 2 * centerY * b + b * b - r * r;
				var deta = Math.Sqrt(b2 * b2 - 4 * a2 * c2);
				otherB.X = (-b2 + deta) / (2 * a2);
				otherB.Y = a * otherB.X + b;
				otherE.X = (-b2 - deta) / (2 * a2);
				otherE.Y = a * otherE.X + b;
			}

			_points[((axis + 1) % 2) * 2] = otherB;
			_points[((axis + 1) % 2) * 2 + 1] = otherE;
		}

		public void SetRightBottom(Point point)
		{
			_points[1] = point;
		}

		public override void Finish()
		{
			var topLeft = _points[0];
			var rightBottom = _points[1];
			// Corners (0,0) and (10,4) give axis 0 from (0,2) to (10,2) and axis 1 from (5,0) to
			// (5,4).
			_points[0] = new Point(topLeft.X, topLeft.Y + (rightBottom.Y - topLeft.Y) / 2);
			_points[1] = new Point(rightBottom.X, _points[0].Y);
			_points[2] = new Point(topLeft.X + (rightBottom.X - topLeft.X) / 2, topLeft.Y);
			_points[3] = new Point(_points[2].X, rightBottom.Y);
			base.Finish();
		}

		public override bool IsValid
		{
			get
			{
				// Before Finish this is the box diagonal; after it, the length of axis 0.
				return (_points[1] - _points[0]).Length > 3;
			}
		}

		public override void Draw(DrawingContext context, Transform transformation)
		{
			DrawEllipse(context, transformation, _points, IsFinished ? 4 : 2, _selectedBody ? SelectColor : LineColor);
			if (Layout.AppManager.Instance.ToolbarViewModel.ShowEllipseCenter)
			{
				// After Finish and each endpoint drag both axes share this midpoint. It is
				// transformed before the ±5 offsets, so the cross size does not depend on the
				// transform.
				var center = new Point(_points[0].X + (_points[1].X - _points[0].X) / 2, _points[0].Y + (_points[1].Y - _points[0].Y) / 2);
				if (transformation != null)
				{
					center = transformation.Transform(center);
				}
				// A 3-wide black stroke is drawn first and a 1.5-wide coloured one over it, giving
				// an outlined cross.
				for (var i = 0; i < 2; ++i)
				{
					var pen = new Pen
					{
						Brush = i == 0 ? Brushes.Black : new SolidColorBrush(_selectedBody ? SelectColor : LineColor),
						DashStyle = DashStyles.Solid,
						Thickness = 3 - i * 1.5,
						StartLineCap = PenLineCap.Round,
						EndLineCap = PenLineCap.Round
					};

					context.DrawLine(pen, new Point(center.X - 5, center.Y), new Point(center.X + 5, center.Y));
					context.DrawLine(pen, new Point(center.X, center.Y - 5), new Point(center.X, center.Y + 5));
				}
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

			return null;
		}

		public override bool ResetSelection()
		{
			var result = _selectedBody || _selectedPoint > 0;
			if (result)
			{
				_selectedBody = false;
				_selectedPoint = 0;
			}

			return result;
		}

		public override void MoveSelection(Vector shift)
		{
			if (_selectedPoint > 0)
			{
				_points[_selectedPoint - 1] += shift;
				// Endpoints 1 and 2 belong to axis 0 and endpoints 3 and 4 to axis 1; the dragged
				// axis stays as moved and the other is rebuilt.
				UpdateAxis(_selectedPoint > 2 ? 1 : 0);
			}
			else if (_selectedBody)
			{
				for (var i = 0; i < 4; ++i)
				{
					_points[i] += shift;
				}
			}
		}

		public override bool Hover(Transform transformation, Point mousePoint)
		{
			if (IsFinished)
			{
				_selectedPoint = 0;
				_selectedBody = false;
				// Endpoints are tested before the outline, so a click near one reshapes rather
				// than moves; the centre counts as body only while the cross is shown.
				for (var i = 0; i < _points.Length; ++i)
				{
					if (PointHovered(transformation, _points[i], mousePoint))
					{
						_selectedPoint = i + 1;
						return true;
					}
				}

				if (EllipseHovered(transformation, _points, 4, mousePoint) ||
					(Layout.AppManager.Instance.ToolbarViewModel.ShowEllipseCenter &&
					 PointHovered(transformation, new Point(_points[0].X + (_points[1].X - _points[0].X) / 2, _points[0].Y + (_points[1].Y - _points[0].Y) / 2), mousePoint)))
				{
					_selectedBody = true;
					return true;
				}
			}

			return false;
		}

		public override void TransferDicomObjects(DicomGraphItem container, uint? groupId)
		{
			// The longer axis is passed first; with equal lengths axis 1 goes first.
			if ((_points[0] - _points[1]).Length > (_points[2] - _points[3]).Length)
			{
				DicomStorage.AppendEllipse(container, _points[0], _points[1], _points[2], _points[3], groupId);
			}
			else
			{
				DicomStorage.AppendEllipse(container, _points[2], _points[3], _points[0], _points[1], groupId);
			}
		}
	}
}
