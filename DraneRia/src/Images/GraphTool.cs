/*
 * Abstract base for the image annotations and measurements drawn over a viewer image, plus the
 * shared drawing and hit-test helpers the subclasses call. Each helper takes points in image
 * coordinates and an optional Transform that maps them to screen coordinates; hit tests compare in
 * screen space against SelectRadius. Selection is a protocol of virtual members: Hover records
 * what is under the mouse, GetSelection reports it, MoveSelection shifts it and ResetSelection
 * clears it, with StartChanges and CancelChanges able to undo a move. Every stroke is drawn twice,
 * first as a wide black outline and then as a thinner coloured line on top.
 */
using Microsoft.Win32;
using NLog;
using LogManager = NLog.LogManager;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DraneRia.Layout;

namespace DraneRia.Images
{
	public abstract class GraphTool
	{
		/// <summary>
		/// Lookup from annotation group to the concrete tool class that handles it; groups not
		/// listed here have no entry.
		/// </summary>
		public static Dictionary<AnnotationGroup, Type> GroupClassDictionary = new Dictionary<AnnotationGroup, Type>()
		{
			{ AnnotationGroup.AcetabularIndex, typeof(AcetabularIndexGraphTool) },
			{ AnnotationGroup.Angle, typeof(AngleGraphTool) },
			{ AnnotationGroup.AreaVolume, typeof(AreaVolumeGraphTool) },
			{ AnnotationGroup.Arrow, typeof(ArrowGraphTool) },
			{ AnnotationGroup.CenterEdgeAngle, typeof(CenterEdgeAngleGraphTool) },
			{ AnnotationGroup.CobbAngle, typeof(CobbAngleGraphTool) },
			{ AnnotationGroup.DopplerDeceleration, typeof(DopplerDecelerationGraphTool) },
			{ AnnotationGroup.DopplerTime, typeof(DopplerTimeGraphTool) },
			{ AnnotationGroup.DopplerTrace, typeof(DopplerTraceGraphTool) },
			{ AnnotationGroup.DopplerVelocity, typeof(DopplerVelocityGraphTool) },
			{ AnnotationGroup.PathLength, typeof(PathLengthGraphTool) },
			{ AnnotationGroup.Reimer, typeof(ReimerGraphTool) },
			{ AnnotationGroup.Ruler, typeof(RulerGraphTool) },
			{ AnnotationGroup.SharpAngle, typeof(SharpAngleGraphTool) },
		};

		/// <summary>
		/// The settings below are static, so changing one affects the drawing of every tool at
		/// once.
		/// </summary>
		public static bool MeasurementAsAnnotation = true;
		public static string DefaultFaceName = "Verdana";
		public static Typeface DefaultTypeface = new Typeface(DefaultFaceName);
		public static double DefaultSize = 15;
		public static Color LineColor = Colors.Yellow;
		public static Color BuildColor = Colors.DeepSkyBlue;
		public static Color TextColor = Colors.Yellow;
		public static Color SelectColor = Colors.White;
		/// <summary>
		/// Hit radius for points, segment distance and ellipse outlines, and the radius of the
		/// selection ring, in screen units.
		/// </summary>
		public static double SelectRadius = 7;

		/// <summary>
		/// Own loaded flag; only read while the tool has no Parent.
		/// </summary>
		private bool _isLoaded;
		private Point _startEditPoint;
		private bool _startEditLoaded;

		/// <summary>
		/// The measure kind is stored as an int in MeasureId and sent with every measure event.
		/// </summary>
		protected GraphTool(ViewerDicomSource image, AnnotationGroup group, ToolType toolType, ToolElementKind measureId, bool isFinished = false)
		{
			Group = group;
			ToolType = toolType;
			Image = image;
			IsFinished = isFinished;
			MeasureId = (int)measureId;
		}

		public abstract string Name { get; }
		public abstract bool IsValid { get; }
		public ToolType ToolType { get; private set; }
		public ViewerDicomSource Image { get; private set; }
		public GraphTool Parent { get; internal set; }

		public bool IsFinished { get; private set; }
		public virtual void Finish()
		{
			IsFinished = true;
		}

		public bool IsLoaded
		{
			// A child reports its parent's flag, so a whole group reads as one loaded state.
			get
			{
				if(Parent == null)
				{
					return _isLoaded;
				}

				return Parent.IsLoaded;
			}
			set
			{
				// Going from loaded to not loaded marks the image's tools as needing a save; the
				// new value is then pushed up to the parent, so a change on any child reaches the
				// group.
				if(_isLoaded && !value)
				{
					Image.GraphToolNeedSave = true;
				}

				_isLoaded = value;
				if(Parent != null)
				{
					Parent.IsLoaded = value;
				}
			}
		}

		/// <summary>
		/// Must run before CancelChanges: records where the drag began and the loaded state to
		/// restore.
		/// </summary>
		public void StartChanges(Point startEditPoint)
		{
			_startEditPoint = startEditPoint;
			_startEditLoaded = IsLoaded;
		}

		public void CancelChanges(Point currentEditPoint)
		{
			// Shifts the selection by start minus current, undoing the drag; e.g. start (10,10),
			// current (15,12) moves it by (-5,-2).
			MoveSelection(_startEditPoint - currentEditPoint);
			IsLoaded = _startEditLoaded;
		}

		public int MeasureId { get; private set; }
		public AnnotationGroup Group { get; private set; }

		public event MeasureEventHandler MeasureEventHandler;
		protected void MeasureEvent(int measureId, int index, double value, string measure)
		{
			// The handler is copied to a local first so an unsubscribe between the null check and
			// the call cannot leave it null.
			var h = MeasureEventHandler;
			if(h != null)
			{
				h(measureId, index, value, measure);
			}
		}

		public abstract void Draw(DrawingContext context, Transform transformation);
		/// <summary>
		/// Defaults for tools without selectable parts: nothing selected, nothing to reset, nothing
		/// to move, never hovered.
		/// </summary>
		public virtual GraphTool GetSelection()
		{
			return null;
		}
		public virtual bool ResetSelection()
		{
			return false;
		}
		public virtual void MoveSelection(Vector shift)
		{
		}
		public virtual bool Hover(Transform transformation, Point mousePoint)
		{
			return false;
		}

		/// <summary>
		/// Draws the selection ring around a point: a 3-wide black circle then a 1.5-wide
		/// SelectColor circle, both of radius SelectRadius in screen units.
		/// </summary>
		public static void DrawSelectedPoint(DrawingContext context, Transform transformation, Point point)
		{
			if(transformation != null)
			{
				point = transformation.Transform(point);
			}

			for(int i = 0; i < 2; ++i)
			{
				var pen = new Pen()
				{
					Brush = i == 0 ? Brushes.Black : new SolidColorBrush(SelectColor),
					DashStyle = DashStyles.Solid,
					Thickness = 3 - i * 1.5,
					StartLineCap = PenLineCap.Round,
					EndLineCap = PenLineCap.Round,
				};

				context.DrawEllipse(Brushes.Transparent, pen, point, SelectRadius, SelectRadius);
			}
		}
		/// <summary>
		/// Crosshair marker; the arms are offset by SelectRadius + 1 before transforming, so their
		/// length is in image units.
		/// </summary>
		protected void DrawPoint(DrawingContext context, Transform transformation, Point point)
		{
			double delta = SelectRadius + 1;
			DrawLine(context, transformation, new Point[] { new Point(point.X - delta, point.Y), new Point(point.X + delta, point.Y) }, 2, LineColor, DashStyles.Solid, KnobsKind.None);
			DrawLine(context, transformation, new Point[] { new Point(point.X, point.Y - delta), new Point(point.X, point.Y + delta) }, 2, LineColor, DashStyles.Solid, KnobsKind.None);
			DrawLine(context, transformation, new Point[] { point }, 1, LineColor, DashStyles.Solid, KnobsKind.None);
		}

		/// <summary>
		/// Draws a polyline through at most count points; fewer than one point draws nothing.
		/// </summary>
		protected void DrawLine(DrawingContext context, Transform transformation, IEnumerable<Point> points, int count, Color color, DashStyle style, KnobsKind knobs = KnobsKind.None)
		{
			if(count < 1)
			{
				return;
			}

			// Pass 0 draws the 3-wide solid black outline, pass 1 the 1.5-wide coloured line in
			// the requested dash style on top.
			for(int i = 0; i < 2; ++i)
			{
				var pen = new Pen()
				{
					Brush = i == 0 ? Brushes.Black : new SolidColorBrush(color),
					DashStyle = i == 0 ? DashStyles.Solid : style,
					Thickness = 3 - i * 1.5,
					StartLineCap = PenLineCap.Round,
					EndLineCap = PenLineCap.Round,
				};

				// On the outline pass the knobs use the outline pen; on the colour pass a solid
				// pen so dashes never break the knob dots.
				var penKnobs = i <= 0 ? null : new Pen()
				{
					Brush = new SolidColorBrush(color),
					DashStyle = DashStyles.Solid,
					Thickness = 3 - i * 1.5,
				};

				Point? last = null;
				int num = 0;
				foreach(var p in points.Select(t => transformation != null ? transformation.Transform(t) : t))
				{
					++num;
					if(num > count)
					{
						break;
					}

					// Knob rule: All marks every point; otherwise the first point takes Start or
					// Ends, the point numbered count takes Finish or Ends, and points in between
					// take Inner.
					if(knobs == KnobsKind.All || (num == 1 ? knobs == KnobsKind.Ends || knobs == KnobsKind.Start : (num == count) ? knobs == KnobsKind.Ends || knobs == KnobsKind.Finish : knobs == KnobsKind.Inner))
					{
						context.DrawEllipse(pen.Brush, penKnobs ?? pen, p, 2, 2);
					}

					if(last.HasValue)
					{
						context.DrawLine(pen, last.Value, p);
					}
					last = p;
				}
			}
		}

		/// <summary>
		/// Ellipse given by two opposite corners of its box: centre at their midpoint, radii half
		/// the width and height.
		/// </summary>
		protected void DrawEllipse(DrawingContext context, Transform transformation, Point point0, Point point1, Color color)
		{
			if(transformation != null)
			{
				point0 = transformation.Transform(point0);
				point1 = transformation.Transform(point1);
			}

			Point point = new Point(point0.X + (point1.X - point0.X) / 2, point0.Y + (point1.Y - point0.Y) / 2);

			for(int i = 0; i < 2; ++i)
			{
				var pen = new Pen()
				{
					Brush = i == 0 ? Brushes.Black : new SolidColorBrush(color),
					DashStyle = DashStyles.Solid,
					Thickness = 3 - i * 1.5,
					StartLineCap = PenLineCap.Round,
					EndLineCap = PenLineCap.Round,
				};

				context.DrawEllipse(Brushes.Transparent, pen, point, (point1.X - point0.X) / 2, (point1.Y - point0.Y) / 2);
			}
		}

		/// <summary>
		/// Ellipse from the first count points: with four points, 0–1 and 2–3 are the two axes;
		/// otherwise 0 and 1 are box corners as above.
		/// </summary>
		protected void DrawEllipse(DrawingContext context, Transform transformation, IEnumerable<Point> points, int count, Color color)
		{
			var pt = new Point[count];

			int num = 0;
			foreach(var p in points)
			{
				pt[num] = transformation != null ? transformation.Transform(p) : p;
				++num;
				if(num >= count)
				{
					break;
				}
			}

			Point point = new Point(pt[0].X + (pt[1].X - pt[0].X) / 2, pt[0].Y + (pt[1].Y - pt[0].Y) / 2);

			for(int i = 0; i < 2; ++i)
			{
				var pen = new Pen()
				{
					Brush = i == 0 ? Brushes.Black : new SolidColorBrush(color),
					DashStyle = DashStyles.Solid,
					Thickness = 3 - i * 1.5,
					StartLineCap = PenLineCap.Round,
					EndLineCap = PenLineCap.Round,
				};

				// The ellipse is drawn axis-aligned with radius |p1−p0|/2 along X and |p3−p2|/2
				// along Y, then rotated about the centre to lie along p0–p1.
				if(count == 4)
				{
					// A horizontal axis (equal Y) gives angle 0 and avoids dividing by zero; a
					// vertical one, e.g. p0 (0,0), p1 (0,10), gives atan(0) = 0 and so 90 degrees.
					context.PushTransform(new RotateTransform(pt[1].Y == pt[0].Y ? 0 : 90 - 180 * Math.Atan((pt[1].X - pt[0].X) / (pt[1].Y - pt[0].Y)) / Math.PI, point.X, point.Y));
					context.DrawEllipse(Brushes.Transparent, pen, point, (pt[1] - pt[0]).Length / 2, (pt[3] - pt[2]).Length / 2);
					context.Pop();

					for(num = 0; num < 4; ++num)
					{
						context.DrawEllipse(pen.Brush, pen, pt[num], 2, 2);
					}
				}
				else
				{
					context.DrawEllipse(Brushes.Transparent, pen, point, (pt[1].X - pt[0].X) / 2, (pt[1].Y - pt[0].Y) / 2);
				}
			}

		}

		/// <summary>
		/// With bounds, the text point is the vertical middle of the bounds on the left edge, the
		/// centre or the right edge by alignment; without bounds it is the anchor itself.
		/// </summary>
		protected Point GetTextPoint(Point? anchorPoint, Rect? bounds, AlignmentX alignmentX)
		{
			if(bounds.HasValue)
			{
				Point point = new Point(bounds.Value.X, bounds.Value.Top + bounds.Value.Height / 2);
				if(alignmentX == AlignmentX.Center)
				{
					point.X = bounds.Value.Left + bounds.Value.Width / 2;
				}
				else if(alignmentX == AlignmentX.Right)
				{
					point.X = bounds.Value.Right;
				}

				return point;
			}

			return new Point(anchorPoint.Value.X, anchorPoint.Value.Y);
		}

		/// <summary>
		/// Draws a label on a half-transparent black box and returns that box in screen
		/// coordinates, or Rect.Empty for null or empty text.
		/// </summary>
		protected Rect DrawText(DrawingContext context, Transform transformation, string text, Point? anchorPoint, bool isAnchorVisible, Rect? bounds, AlignmentX alignmentX, Color color)
		{
			if(string.IsNullOrEmpty(text))
			{
				return Rect.Empty;
			}

			var formattedText = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, DefaultTypeface, DefaultSize, new SolidColorBrush(color));

			var point = GetTextPoint(anchorPoint, bounds, alignmentX);

			if(transformation != null)
			{
				if(anchorPoint.HasValue)
				{
					anchorPoint = transformation.Transform(anchorPoint.Value);
				}

				point = transformation.Transform(point);
			}

			// When the anchor lies below the text point the box sits above it, so the label never
			// covers its anchor; the extra 4 gives 2 units of padding on each side.
			var pos = new Rect(point.X, point.Y + ((anchorPoint.HasValue && anchorPoint.Value.Y > point.Y) ? -formattedText.Height : 0), formattedText.Width + 4, formattedText.Height);
			if(alignmentX == AlignmentX.Center)
			{
				pos.X -= pos.Width / 2;
			}
			else if(alignmentX == AlignmentX.Right)
			{
				pos.X -= pos.Width;
			}

			// Only the background rectangle is at 50% opacity; the text is drawn after Pop at full
			// opacity.
			context.PushOpacity(0.5);
			context.DrawRectangle(Brushes.Black, null, pos);
			context.Pop();
			context.DrawText(formattedText, new Point(pos.Left + 2, pos.Top));

			// The leader line runs from the anchor to the box corner nearest to it; points are
			// already in screen space, hence the null transformation.
			if(isAnchorVisible && anchorPoint.HasValue && bounds.HasValue)
			{
				DrawLine(context, null, new Point[]
				{
					anchorPoint.Value,
					new Point
					(
						(Math.Abs(anchorPoint.Value.X - pos.Left) < Math.Abs(anchorPoint.Value.X - pos.Right)) ? pos.Left : pos.Right,
						(Math.Abs(anchorPoint.Value.Y - pos.Top) < Math.Abs(anchorPoint.Value.Y - pos.Bottom)) ? pos.Top : pos.Bottom
					)
				}, 2, AnchorLineGraphTool.Color, AnchorLineGraphTool.Style, KnobsKind.Start);
			}

			return pos;
		}

		/// <summary>
		/// Outlines each region of the image with a dotted red rectangle; the transformed rectangle
		/// spans the mapped top-left and bottom-right corners.
		/// </summary>
		protected void DrawRegions(DrawingContext context, Transform transformation)
		{
			if(Image != null && Image.RegionList != null)
			{
				foreach(var r in Image.RegionList)
				{
					context.DrawRectangle(Brushes.Transparent, 
						new Pen(Brushes.Red, 1) { DashStyle = DashStyles.Dot },
						transformation != null ? new Rect(transformation.Transform(new Point(r.Rect.X, r.Rect.Y)), transformation.Transform(new Point(r.Rect.Right, r.Rect.Bottom))) :
																	  new Rect(r.Rect.X, r.Rect.Y, r.Rect.Width, r.Rect.Height));
				}
			}
		}

		/// <summary>
		/// True when the point, mapped to screen space, lies strictly within SelectRadius of the
		/// mouse.
		/// </summary>
		protected bool PointHovered(Transform transformation, Point point, Point mousePoint)
		{
			if(transformation != null)
			{
				point = transformation.Transform(point);
			}

			return Math.Sqrt(Math.Pow(point.X - mousePoint.X, 2) + Math.Pow(point.Y - mousePoint.Y, 2)) < SelectRadius;
		}

		/// <summary>
		/// Distance from the mouse to a segment: a zero-length segment is treated as a point.
		/// </summary>
		protected bool LineHovered(Transform transformation, Point startPoint, Point endPoint, Point mousePoint)
		{
			if(transformation != null)
			{
				startPoint = transformation.Transform(startPoint);
				endPoint = transformation.Transform(endPoint);
			}

			double r = Math.Pow(startPoint.X - endPoint.X, 2) + Math.Pow(startPoint.Y - endPoint.Y, 2);
			if(r == 0)
			{
				return Math.Sqrt(Math.Pow(startPoint.X - mousePoint.X, 2) + Math.Pow(startPoint.Y - mousePoint.Y, 2)) < SelectRadius;
			}

			// t is where the mouse projects along the segment: below 0 the start is nearest, above
			// 1 the end, otherwise the perpendicular distance applies.
			double t = ((mousePoint.X - startPoint.X) * (endPoint.X - startPoint.X) + (mousePoint.Y - startPoint.Y) * (endPoint.Y - startPoint.Y)) / r;

			if(t < 0)
			{
				return Math.Sqrt(Math.Pow(mousePoint.X - startPoint.X, 2) + Math.Pow(mousePoint.Y - startPoint.Y, 2)) < SelectRadius;
			}

			if(t > 1)
			{
				return Math.Sqrt(Math.Pow(mousePoint.X - endPoint.X, 2) + Math.Pow(mousePoint.Y - endPoint.Y, 2)) < SelectRadius;
			}

			// Perpendicular distance to the line through both ends; e.g. (0,0)–(10,0) with mouse
			// (5,6) gives r = 100, t = 0.5 and distance 60/10 = 6, under 7, so hovered.
			return Math.Abs((endPoint.Y - startPoint.Y) * mousePoint.X - (endPoint.X - startPoint.X) * mousePoint.Y + endPoint.X * startPoint.Y - endPoint.Y * startPoint.X) / Math.Sqrt(r) < SelectRadius;
		}

		/// <summary>
		/// Hit test on the outline only: the mouse must fall in a ring SelectRadius wide on each
		/// side of the ellipse, not anywhere inside it.
		/// </summary>
		protected bool EllipseHovered(Transform transformation, IEnumerable<Point> points, int count, Point mousePoint)
		{
			var pt = new Point[count];

			int num = 0;
			foreach(var p in points)
			{
				pt[num] = transformation != null ? transformation.Transform(p) : p;
				++num;
				if(num >= count)
				{
					break;
				}
			}

			var point = new Point(pt[0].X + (pt[1].X - pt[0].X) / 2, pt[0].Y + (pt[1].Y - pt[0].Y) / 2);

			double a;
			double b;
			if(count == 4)
			{
				// The opposite angle to the one DrawEllipse uses, so rotating the mouse and points
				// turns the p0–p1 axis horizontal and an axis-aligned test applies.
				var rotate = new RotateTransform(pt[1].Y == pt[0].Y ? 0 : -90 + 180 * Math.Atan((pt[1].X - pt[0].X) / (pt[1].Y - pt[0].Y)) / Math.PI, point.X, point.Y);
				mousePoint = rotate.Transform(mousePoint);

				for(num = 0; num < 4; ++num)
				{
					pt[num] = rotate.Transform(pt[num]);
				}

				a = (pt[1] - pt[0]).Length / 2;
				b = (pt[3] - pt[2]).Length / 2;
			}
			else
			{
				a = Math.Abs(pt[1].X - pt[0].X) / 2;
				b = Math.Abs(pt[1].Y - pt[0].Y) / 2;
			}

			double x = mousePoint.X - point.X;
			double y = mousePoint.Y - point.Y;

			// Inside the ellipse grown by SelectRadius on both semi-axes and outside the one
			// shrunk by it.
			return x * x / ((a + SelectRadius) * (a + SelectRadius)) + y * y / ((b + SelectRadius) * (b + SelectRadius)) < 1
				&& x * x / ((a - SelectRadius) * (a - SelectRadius)) + y * y / ((b - SelectRadius) * (b - SelectRadius)) > 1;
		}

		/// <summary>
		/// Writes the tool's graphic objects into the container, tagged with the optional group id.
		/// </summary>
		public abstract void TransferDicomObjects(DicomGraphItem container, uint? groupId);
	}
}
