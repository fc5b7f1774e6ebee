/*
 * Measures a velocity and a derived mmHg value at one point inside a Doppler region. CheckPoint
 * clamps the point into the region's rectangle on every placement or drag, and Calculate turns its
 * row into a value using the region's reference row, offset and DeltaY, raises both numbers
 * through MeasureEvent and rewrites the label. Hover tests the label before the point; Parse
 * rebuilds a finished tool from a stored point and text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace DraneRia.Images
{
	public class DopplerVelocityGraphTool : GraphTool
	{
		private DicomRegion _region;
		private TextGraphTool _text;
		private Point _point;

		private bool _selectedPoint = false;

		public DopplerVelocityGraphTool(ViewerDicomSource image, DicomRegion region, Point point)
			: base(image, AnnotationGroup.DopplerVelocity, ToolType.Measurement, Layout.ToolElementKind.DopplerVelocityTool, false)
		{
			_region = region;
			// The text must exist before SetPoint, which positions and fills it; _point is still
			// (0,0) here.
			_text = new TextGraphTool(Image, string.Empty, this, _point, _point, AlignmentX.Left);
			SetPoint(point);
		}

		public override string Name
		{
			get
			{
				return "Doppler Velocity";
			}
		}

		private Point CheckPoint(Point point)
		{
			var x = point.X;
			var y = point.Y;
			// Edges are inclusive: with Rect X from 10 to 110, x = 5 becomes 10 and x = 120
			// becomes 110.
			if (x < _region.Rect.X)
			{
				x = _region.Rect.X;
			}
			else if (x > _region.Rect.Right)
			{
				x = _region.Rect.Right;
			}

			if (y < _region.Rect.Y)
			{
				y = _region.Rect.Y;
			}
			else if (y > _region.Rect.Bottom)
			{
				y = _region.Rect.Bottom;
			}

			return new Point(x, y);
		}

		public void SetPoint(Point point)
		{
			_point = CheckPoint(point);
			_text.UpdatePosition(_point, new Point(_point.X, _point.Y + 0.001), AlignmentX.Left);
			Calculate();
		}

		private void Calculate()
		{
			string measure;
			var factor = 1.0;
			// Centimetre regions are reported in metres by dividing by 100.
			if (_region.Measurement == "cm")
			{
				measure = "m";
				factor = 100;
			}
			else
			{
				measure = _region.Measurement;
			}
			// E.g. RefPixelY0 200, LocMinY0 10, Y 110, DeltaY 1.5 in cm: (200 − 110 + 10) × 1.5 /
			// 100 = 1.5 m, and 4 × 1.5² = 9.000 mmHg.
			var value = (_region.RefPixelY0 - _point.Y + _region.LocMinY0) * _region.DeltaY / factor;
			MeasureEvent(MeasureId, 0, Math.Round(Math.Abs(value), 3), measure);
			// Squaring the signed value makes its sign irrelevant; the velocity itself is reported
			// as an absolute value.
			MeasureEvent(MeasureId, 1, Math.Round(4 * value * value, 3), "mmHg");
			_text.Text = string.Format("V {0:F3} {1}/s\nP {2:F3} mmHg", Math.Abs(value), measure, 4 * value * value);
		}

		public override bool IsValid
		{
			get
			{
				return true;
			}
		}

		public override void Draw(DrawingContext context, Transform transformation)
		{
			if (!IsFinished || _selectedPoint)
			{
				DrawRegions(context, transformation);
			}

			DrawPoint(context, transformation, _point);
			_text.Draw(context, transformation);

			if (_selectedPoint)
			{
				DrawSelectedPoint(context, transformation, _point);
			}
		}

		public override GraphTool GetSelection()
		{
			if (_selectedPoint)
			{
				return this;
			}
			return _text.GetSelection();
		}

		public override bool ResetSelection()
		{
			var result = _selectedPoint;
			if (result)
			{
				_selectedPoint = false;
			}

			return result || _text.ResetSelection();
		}

		public override void MoveSelection(Vector shift)
		{
			if (_selectedPoint)
			{
				// Drags are clamped as well, so the point never leaves the region; the label
				// anchor follows and both values are recomputed.
				_point = CheckPoint(_point + shift);
				_text.SetAnchor(_point);
				Calculate();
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

				// Assigning the hit result also clears a stale selection when the pointer moves
				// off the point.
				_selectedPoint = PointHovered(transformation, _point, mousePoint);
				return _selectedPoint;
			}

			return false;
		}

		public override void TransferDicomObjects(DicomGraphItem container, uint? groupId)
		{
			DicomStorage.AppendPoint(container, _point, groupId);
			_text.TransferDicomObjects(container, groupId);
		}

		public static GraphTool Parse(ViewerDicomImage dicom, List<DicomGraphElement> elements)
		{
			// Accepts exactly one POINT object and one text. The constructor's SetPoint has
			// already raised MeasureEvent before its label is replaced by the stored one.
			if (elements.Count == 2)
			{
				var point = elements.FirstOrDefault(t => t is DicomGraphObject) as DicomGraphObject;
				if (point != null && point.Type == DicomGraphType.POINT)
				{
					var text = elements.FirstOrDefault(t => t is DicomGraphText) as DicomGraphText;
					if (text != null)
					{
						var region = dicom.GetDopplerRegion((int)point.Points[0], (int)point.Points[1]);
						if (region != null)
						{
							var tool = new DopplerVelocityGraphTool(dicom, region, new Point(point.Points[0], point.Points[1]));
							tool._text = text.CreateGraphTool(dicom) as TextGraphTool;
							tool._text.Parent = tool;
							tool.Finish();
							return tool;
						}
					}
				}
			}

			return null;
		}
	}
}
