/*
 * Plain polyline annotation with no measurement: its points are copied into an array at
 * construction and drawn with a knob at every vertex. Once finished, Hover resets and then
 * re-records which vertex or segment is under the mouse, with vertices tested first; MoveSelection
 * moves that one vertex or every point. It is written out to DICOM as a single polyline.
 */
using Microsoft.Win32;
using NLog;
using LogManager = NLog.LogManager;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DraneRia.Layout;

namespace DraneRia.Images
{
	public class PolyLineGraphTool : GraphTool
	{
		private Point[] _points;
		private bool _selectedBody;
		private int _selectedPoint;

		public PolyLineGraphTool(ViewerDicomSource image, IEnumerable<Point> points, bool isFinished)
			: base(image, AnnotationGroup.None, ToolType.Annotations, ToolElementKind.None, isFinished)
		{
			_points = points.ToArray();
		}

		public override string Name { get { return "Line"; } }
		/// <summary>
		/// A line needs at least two points.
		/// </summary>
		public override bool IsValid { get { return _points.Length > 1; } }

		public override void Draw(DrawingContext context, Transform transformation)
		{
			DrawLine(context, transformation, _points, _points.Length, _selectedBody ? SelectColor : GraphTool.LineColor, DashStyles.Solid, KnobsKind.All);

			if(_selectedPoint > 0)
			{
				DrawSelectedPoint(context, transformation, _points[_selectedPoint - 1]);
			}
		}
		public override GraphTool GetSelection()
		{
			if(!_selectedBody && _selectedPoint <= 0)
			{
				return null;
			}

			return this;
		}
		public override bool ResetSelection()
		{
			bool ret = _selectedBody || _selectedPoint > 0;
			if(ret)
			{
				_selectedBody = false;
				_selectedPoint = 0;
			}

			return ret;
		}
		public override void MoveSelection(Vector shift)
		{
			if(_selectedPoint > 0)
			{
				_points[_selectedPoint - 1] += shift;
			}
			else if(_selectedBody)
			{
				for(int i = 0; i < _points.Length; ++i)
				{
					_points[i] += shift;
				}
			}
		}
		public override bool Hover(Transform transformation, Point mousePoint)
		{
			if(IsFinished)
			{
				// Selection is cleared on each hover test so it always reflects the current mouse
				// position.
				_selectedPoint = 0;
				_selectedBody = false;

				for(int i = 0; i < _points.Length; ++i)
				{
					if(PointHovered(transformation, _points[i], mousePoint))
					{
						_selectedPoint = i + 1;
						return true;
					}
				}

				for(int i = 1; i < _points.Length; ++i)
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
			DicomStorage.AppendPolyLine(container, _points, groupId);
		}
	}
}
