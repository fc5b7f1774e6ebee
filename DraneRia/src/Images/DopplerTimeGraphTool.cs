/*
 * Measures the X distance between two points on a Doppler region as a four-point bracket: two
 * outer points sit on the region's baseline and two inner points mark the span. While drawing,
 * SetEnd moves the second inner point; after Finish, Hover picks the label, an inner point or a
 * segment, and MoveSelection applies the drag. Geometry changes go through UpdatePositions, which
 * keeps the outer points under the inner ones and places the label, then Calculate, which reports
 * the span through MeasureEvent and rewrites the label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace DraneRia.Images
{
	public class DopplerTimeGraphTool : GraphTool
	{
		/// <summary>
		/// Polyline order is baseline, first inner, second inner, baseline; only indices 1 and 2
		/// carry the span, and 0 and 3 copy their X.
		/// </summary>
		private Point[] _points;
		private TextGraphTool _text;
		private DicomRegion _region;

		private bool _selectedBody = false;
		private int _selectedPoint = 0;

		public DopplerTimeGraphTool(ViewerDicomSource image, DicomRegion region, Point startPoint)
			: base(image, AnnotationGroup.DopplerTime, ToolType.Measurement, Layout.ToolElementKind.DopplerTimeTool, false)
		{
			_region = region;
			// Outer points start on the baseline row RefPixelY0 + LocMinY0; only Parse changes
			// their Y afterwards.
			var y = _region.RefPixelY0 + _region.LocMinY0;
			_points = new Point[] { new Point(startPoint.X, y), startPoint, startPoint, new Point(startPoint.X, y) };
			_text = new TextGraphTool(Image, string.Empty, this, _points[0], _points[0], AlignmentX.Center);
		}

		public override string Name
		{
			get
			{
				return "Doppler Time";
			}
		}

		private void Calculate()
		{
			// Abs makes the order of the inner points irrelevant; e.g. inner X at 100 and 150 with
			// DeltaX 0.004 gives dt = 50 × 0.004 = 0.200.
			var dt = Math.Abs(_points[2].X - _points[1].X) * _region.DeltaX;
			MeasureEvent(MeasureId, 0, Math.Round(dt, 3), _region.UnitsX);
			_text.Text = string.Format("dt: {0:F3} {1}", dt, _region.UnitsX);
		}

		private void UpdatePositions()
		{
			_points[0].X = _points[1].X;
			_points[3].X = _points[2].X;
			var textPosition = new Point(_points[1].X + (_points[2].X - _points[1].X) / 2, _points[1].Y);

			if (IsFinished)
			{
				_text.SetAnchor(textPosition);
			}
			else
			{
				_text.UpdatePosition(textPosition, new Point(textPosition.X, textPosition.Y + 0.001), AlignmentX.Center);
			}
		}

		public void SetEnd(Point point)
		{
			// Copying the pointer's Y onto point 1 keeps the span horizontal while drawing.
			_points[1].Y = point.Y;
			_points[2] = point;
			UpdatePositions();
			Calculate();
		}

		public override bool IsValid
		{
			get
			{
				// Points 0 and 1 share X, so this is the first leg's height: the span must sit
				// more than 3 off the baseline.
				return (_points[1] - _points[0]).Length > 3;
			}
		}

		public override void Draw(DrawingContext context, Transform transformation)
		{
			if (!IsFinished || _selectedBody || _selectedPoint > 0)
			{
				DrawRegions(context, transformation);
			}

			DrawLine(context, transformation, _points, 4, _selectedBody ? SelectColor : LineColor, DashStyles.Solid, KnobsKind.Inner);
			_text.Draw(context, transformation);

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
			// The label's selection is reset only when the tool had none, because ||
			// short-circuits.
			var result = _selectedBody || _selectedPoint > 0;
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
				// Selected 2 moves point 1 and selected 3 moves point 2; the other inner point
				// takes the same Y so the span stays horizontal.
				_points[_selectedPoint - 1] += shift;
				_points[_selectedPoint == 2 ? 2 : 1].Y = _points[_selectedPoint - 1].Y;
				UpdatePositions();
				Calculate();
			}
			else if (_selectedBody)
			{
				// A body drag moves only the inner points; the outer ones follow in X and keep
				// their baseline Y, and dt cannot change, so Calculate is skipped.
				_points[1] += shift;
				_points[2] += shift;
				UpdatePositions();
			}

			if (_selectedBody || _selectedPoint == 1)
			{
				_text.MoveAnchor(shift);
			}
		}

		public override bool Hover(Transform transformation, Point mousePoint)
		{
			if (IsFinished)
			{
				// The label wins; then selection is cleared and the inner points are tested before
				// the three segments, so a hit near an endpoint selects the point, not the body.
				if (_text.Hover(transformation, mousePoint))
				{
					return true;
				}
				_selectedPoint = 0;
				_selectedBody = false;
				for (var i = 1; i < _points.Length - 1; ++i)
				{
					if (PointHovered(transformation, _points[i], mousePoint))
					{
						_selectedPoint = i + 1;
						return true;
					}
				}
				for (var i = 1; i < _points.Length; ++i)
				{
					if (LineHovered(transformation, _points[i-1], _points[i], mousePoint))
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
			// Accepts exactly one graphic object with 8 coordinates (four x,y pairs) plus one
			// text; anything else returns null. The region is looked up at the first inner point,
			// coordinates 2 and 3.
			if (elements.Count == 2)
			{
				var obj = elements.FirstOrDefault(t => t is DicomGraphObject) as DicomGraphObject;
				if (obj != null && obj.Points.Length == 8)
				{
					var text = elements.FirstOrDefault(t => t is DicomGraphText) as DicomGraphText;
					if (text != null)
					{
						var region = dicom.GetDopplerRegion((int)obj.Points[2], (int)obj.Points[3]);
						if (region != null)
						{
							var tool = new DopplerTimeGraphTool(dicom, region, new Point(obj.Points[2], obj.Points[3]));
							tool._text = text.CreateGraphTool(dicom) as TextGraphTool;
							tool._text.Parent = tool;
							for (var i = 0; i < 4; ++i)
							{
								tool._points[i] = new Point(obj.Points[i * 2], obj.Points[i * 2 + 1]);
							}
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
