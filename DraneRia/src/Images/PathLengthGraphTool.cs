/*
 * Interactive path-length measurement: a polyline whose total calibrated length is shown in an
 * attached text label and reported through the measure event. While building, the last point
 * follows the mouse; AddPoint either commits it or replaces it depending on whether the last
 * segment is longer than 3 units, and Finish drops a short trailing segment. After Finish, Hover
 * selects the label, a vertex or a segment, and MoveSelection moves a vertex, which recalculates
 * the length, or the whole path. Parse rebuilds a finished tool from a stored polyline and text.
 */
using Microsoft.Win32;
using NLog;
using LogManager = NLog.LogManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DraneRia.Layout;
using System.Windows.Documents;
using System.Windows.Media.Media3D;

namespace DraneRia.Images
{
	public class PathLengthGraphTool : GraphTool
	{
		/// <summary>
		/// Always holds at least two points while building: a fixed start and a moving end.
		/// </summary>
		private List<Point> _points;
		private TextGraphTool _text;
		private bool _selectedBody;
		/// <summary>
		/// One-based index of the selected vertex; 0 means none.
		/// </summary>
		private int _selectedPoint;

		public PathLengthGraphTool(ViewerDicomSource image, Point startPoint)
			: base(image, AnnotationGroup.PathLength, ToolType.Measurement, ToolElementKind.PathLengthTool)
		{
			// Start and moving end begin at the same place, so the path has one zero-length
			// segment.
			_points = new List<Point> { startPoint, startPoint };
			_text = new TextGraphTool(Image, string.Empty, this, startPoint, startPoint, AlignmentX.Left);
		}

		public override string Name { get { return "Path Length"; } }
		private void Calculate()
		{
			// Calibration is taken at the first point and applied to every segment.
			var calibration = Image.GetCalibration(_points[0]);
			double len = 0;
			for(int i = 1; i < _points.Count; ++i)
			{
				// Each segment is scaled per axis before its length; e.g. (0,0)–(3,4) with spacing
				// 0.5 on both axes adds sqrt(1.5² + 2²) = 2.5.
				len += Math.Sqrt(Math.Pow((_points[i - 1].X - _points[i].X) * calibration.PixelSpacingX, 2) + Math.Pow((_points[i - 1].Y - _points[i].Y) * calibration.PixelSpacingY, 2));
			}

			// The event gets the length rounded to one decimal at index 0; the label uses the same
			// one-decimal format with the unit appended.
			MeasureEvent(MeasureId, 0, Math.Round(len, 1), calibration.Unit);

			_text.Text = len.ToString("F1") + calibration.Unit;
		}

		public void AddPoint(Point point)
		{
			int last = _points.Count;
			// A last segment longer than 3 is committed by appending the new point as the moving
			// end; a shorter one just has its end replaced, so clicks near the previous point add
			// no vertex.
			if((_points[last - 1] - _points[last - 2]).Length > 3)
			{
				_points.Add(point);
			}
			else
			{
				_points[last - 1] = point;
			}

			Calculate();
		}

		public void SetPoint(Point point)
		{
			int last = _points.Count - 1;
			_points[last] = point;

			Calculate();

			// With only one segment, the label is re-placed at the start, nudged 0.001 vertically
			// and aligned horizontally on the side away from the second point.
			if(last == 1)
			{
				_text.UpdatePosition(_points[0], new Point(_points[0].X, _points[0].Y + 0.001 * (_points[1].Y > _points[0].Y ? -1 : 1)), (_points[1].X > _points[0].X) ? AlignmentX.Right : AlignmentX.Left);
			}
		}

		public override void Finish()
		{
			base.Finish();
			int last = _points.Count;
			// A trailing segment of 3 units or less is the leftover moving end and is removed.
			if((_points[last - 1] - _points[last - 2]).Length <= 3)
			{
				_points.RemoveAt(last - 1);
			}

		}
		public override bool IsValid
		{
			get
			{
				// Valid once any segment is longer than 3 units.
				for(int i = 1, l = _points.Count; i < l; ++i)
				{
					if((_points[i - 1] - _points[i]).Length > 3)
					{
						return true;
					}
				}

				return false;
			}
		}

		public override void Draw(DrawingContext context, Transform transformation)
		{
			// Regions are shown while building and while the path or a vertex is selected.
			if(!IsFinished || _selectedBody || _selectedPoint > 0)
			{
				DrawRegions(context, transformation);
			}

			DrawLine(context, transformation, _points, _points.Count, _selectedBody ? SelectColor : GraphTool.LineColor, DashStyles.Solid, KnobsKind.All);
			if(_text != null)
			{
				_text.Draw(context, transformation);
			}

			if(_selectedPoint > 0)
			{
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
			bool ret = _selectedBody || _selectedPoint > 0;
			if(ret)
			{
				_selectedBody = false;
				_selectedPoint = 0;
			}

			return ret || _text.ResetSelection();
		}
		public override void MoveSelection(Vector shift)
		{
			if(_selectedPoint > 0)
			{
				_points[_selectedPoint - 1] += shift;
				Calculate();
			}
			else if(_selectedBody)
			{
				for(int i = 0; i < _points.Count; ++i)
				{
					_points[i] += shift;
				}
			}

			// The label is anchored at the first point, so it follows only body moves or moves of
			// vertex 1.
			if(_selectedBody || _selectedPoint == 1)
			{
				_text.MoveAnchor(shift);
			}
		}
		public override bool Hover(Transform transformation, Point mousePoint)
		{
			if(IsFinished)
			{
				// The label is tested first and wins over the path; then vertices are tested
				// before segments, so a vertex near a line takes priority.
				if(_text.Hover(transformation, mousePoint))
				{
					return true;
				}

				_selectedPoint = 0;
				_selectedBody = false;

				for(int i = 0; i < _points.Count; ++i)
				{
					if(PointHovered(transformation, _points[i], mousePoint))
					{
						_selectedPoint = i + 1;
						return true;
					}
				}

				for(int i = 1; i < _points.Count; ++i)
				{
					if(LineHovered(transformation, _points[i - 1], _points[i], mousePoint))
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
			DicomStorage.AppendPolyLine(container, _points.ToArray(), groupId);
			_text.TransferDicomObjects(container, groupId);
		}

		/// <summary>
		/// Expects exactly two elements, a graphic object and a text; coordinates are interleaved
		/// x,y pairs, e.g. 1,2,3,4,5,6 gives (1,2), (3,4), (5,6).
		/// </summary>
		public static GraphTool Parse(ViewerDicomImage dicom, List<DicomGraphElement> elements)
		{
			if(elements.Count == 2)
			{
				if(elements.FirstOrDefault(t => t is DicomGraphObject) is DicomGraphObject obj && obj.Points.Length > 2)
				{
					if((elements.FirstOrDefault(t => t is DicomGraphText) is DicomGraphText text))
					{
						int count = obj.Points.Length / 2;
						var points = new List<Point>(count);
						for(int i = 0; i < count; ++i)
						{
							points.Add(new Point(obj.Points[i * 2], obj.Points[i * 2 + 1]));
						}

						PathLengthGraphTool tool = new PathLengthGraphTool(dicom, points[0]);
						// The stored label replaces the one made by the constructor and is
						// re-parented so its loaded state goes through this tool.
						tool._text = text.CreateGraphTool(dicom) as TextGraphTool;
						tool._text.Parent = tool;
						tool._points = points;
						// Marks the tool finished so it can be hovered, and drops a short last
						// segment as for a drawn path.
						tool.Finish();
						return tool;
					}
				}
			}

			return null;
		}
	}
}
