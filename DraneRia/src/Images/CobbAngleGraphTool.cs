namespace DraneRia.Images
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Windows;
  using System.Windows.Media;
  using Layout;

  /// <summary>
  /// The graph tool to measure an angle as it is defined in some medical methods
  /// <see href="https://en.wikipedia.org/wiki/Cobb_angle"/>
  /// </summary>
  public class CobbAngleGraphTool : GraphTool
  {
    /// <summary>
    /// Rectangle as a limit point to calculate a perpendicular by graph part points
    /// </summary>
    private Rect _drawRect;

    /// <summary>
    /// Array of points. It contains two parts
    /// parts:
    /// 0 - 3: start point, measurement end, first perpendicular point, second perpendicular point
    /// 4 - 7: start point, measurement end, first perpendicular point, second perpendicular point
    /// </summary>
    private Point[] _points;

    /// <summary>
    /// The text of measured angle
    /// </summary>
    private TextGraphTool _text;

    /// <summary>
    /// Index of selected part of the graph
    /// </summary>
    private int _selectedPart;

    /// <summary>
    /// Index of selected point
    /// </summary>
    private int _selectedPoint;

    /// <summary>
    /// Gets or sets a value indicating whether drawing second line of measurement
    /// </summary>
    public bool SecondLine { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="CobbAngleGraphTool"/> class
    /// </summary>
    /// <param name="image">Viewer uses the decorator to obtain dicom image of angle measurement</param>
    /// <param name="startPoint">Coordinates of angle measurement start</param>
    public CobbAngleGraphTool(ViewerDicomSource image, Point startPoint)
      : base(image, AnnotationGroup.CobbAngle, ToolType.Measurement, ToolElementKind.CobbAngleTool)
    {
      _points = new[] { startPoint, startPoint, startPoint, startPoint, startPoint, startPoint, startPoint, startPoint };
      DicomRegion region = Image.RegionList != null ? Image.RegionList.GetPointRegion(_points[0].X, _points[0].Y) : null;
      var gap = Image.Height / 150;
      _drawRect = region != null ? new Rect(region.Rect.X + gap, region.Rect.Y + gap, region.Rect.Width - (2 * gap), region.Rect.Height - (2 * gap)) : new Rect(gap, gap, Image.Width - (2 * gap), Image.Height - (2 * gap));
    }

    /// <summary>
    /// Gets the name of graph tool
    /// Used to print it in settings and user interfaces
    /// </summary>
    public override string Name
    {
      get
      {
        return "Cobb Angle";
      }
    }

    /// <summary>
    /// Recalculates the measured angle and its text
    /// </summary>
    private void Calculate()
    {
      Point p1 = new Point(_points[5].X - _points[4].X + _points[1].X, _points[5].Y - _points[4].Y + _points[1].Y);
      Point v1 = new Point(_points[0].X - _points[1].X, _points[0].Y - _points[1].Y);
      Point v2 = new Point(p1.X - _points[1].X, p1.Y - _points[1].Y);
      double val = Math.Acos((v1.X * v2.X + v1.Y * v2.Y) / (Math.Sqrt(v1.X * v1.X + v1.Y * v1.Y) * Math.Sqrt(v2.X * v2.X + v2.Y * v2.Y))) * 180 / Math.PI;
      val = val > 90 ? 180 - val : val;
      MeasureEvent(MeasureId, 0, Math.Round(val, 1), "°");
      _text.Text = double.IsNaN(val) ? string.Empty : $"{val:F1}°";
    }

    /// <summary>
    /// Calculates perpendicular to <see cref="_points"/> measurement part
    /// </summary>
    /// <param name="part">Index of measurement part in array</param>
    private void SetPerpendicular(int part)
    {
      Point a = _points[part * 4], b = _points[part * 4 + 1];
      double A;
      double x = a.X + (b.X - a.X) / 2;
      double y = a.Y + (b.Y - a.Y) / 2;
      if (Math.Abs(b.X - a.X) < 0.0000001)
      {
        _points[part * 4 + 2] = new Point(_drawRect.X, y);
        _points[part * 4 + 3] = new Point(_drawRect.Right, y);
        return;
      }

      if (Math.Abs(b.Y - a.Y) < 0.0000001)
      {
        _points[part * 4 + 2] = new Point(x, _drawRect.Y);
        _points[part * 4 + 3] = new Point(x, _drawRect.Bottom);
        return;
      }

      double v = (b.Y - a.Y) / (b.X - a.X);
      double x2 = v > 0 ? _drawRect.Right : _drawRect.X;
      double y2 = y + (x - x2) / v;
      A = (y - y2) / (x - x2);
      double b2 = y2 - A * x2;
      x = _drawRect.X;
      y = A * x + b2;
      if (y < _drawRect.Y)
      {
        y = _drawRect.Y;
        x = (y - b2) / A;
      }
      else if (y > _drawRect.Bottom)
      {
        y = _drawRect.Bottom;
        x = (y - b2) / A;
      }

      x2 = _drawRect.Right;
      y2 = A * x2 + b2;
      if (y2 < _drawRect.Y)
      {
        y2 = _drawRect.Y;
        x2 = (y2 - b2) / A;
      }
      else if (y2 > _drawRect.Bottom)
      {
        y2 = _drawRect.Bottom;
        x2 = (y2 - b2) / A;
      }

      _points[part * 4 + 2] = new Point(x, y);
      _points[part * 4 + 3] = new Point(x2, y2);
    }

    /// <summary>
    /// Set coordinate of first angle end and recalculates perpendicular points
    /// </summary>
    /// <param name="point"> new first point</param>
    public void SetFirstEnd(Point point)
    {
      _points[1] = point;
      _text = new TextGraphTool(Image, string.Empty, this, _points[0], _points[0], AlignmentX.Left);
      SetPerpendicular(0);
      Calculate();
    }

    /// <summary>
    /// Set coordinate of angle second end and recalculates perpendicular points
    /// </summary>
    /// <param name="point"> new second point</param>
    public void SetSecondEnd(Point point)
    {
      if (!SecondLine)
      {
        _points[4] = point;
        SecondLine = true;
      }

      _points[5] = point;
      SetPerpendicular(1);
      Calculate();
      _text.UpdatePosition(_points[1], new Point(_points[1].X, _points[1].Y + 0.001 * (_points[0].Y > _points[1].Y ? -1 : 1)), _points[2].X > _points[1].X ? AlignmentX.Right : AlignmentX.Left);
    }

    /// <summary>
    /// Indicates to which position on image it is possible to evaluate the tool
    /// </summary>
    public override bool IsValid
    {
      get
      {
        return (SecondLine ? _points[5] - _points[4] : _points[1] - _points[0]).Length > 3;
      }
    }

    /// <summary>
    /// Draws graph on page surface
    /// </summary>
    /// <param name="context">Drawing context of page surface</param>
    /// <param name="transformation">Transformation from scale of image to scale of page surface</param>
    public override void Draw(DrawingContext context, Transform transformation)
    {
      DrawLine(context, transformation, _points, 2, _selectedPart == 1 ? SelectColor : LineColor, DashStyles.Solid, KnobsKind.Ends);
      DrawLine(context, transformation, new[] { _points[2], _points[3] }, 2, _selectedPart == 1 ? SelectColor : LineColor, DashStyles.Solid, KnobsKind.None);
      if (SecondLine)
      {
        DrawLine(context, transformation, new[] { _points[4], _points[5] }, 2, _selectedPart == 2 ? SelectColor : LineColor, DashStyles.Solid, KnobsKind.Ends);
        DrawLine(context, transformation, new[] { _points[6], _points[7] }, 2, _selectedPart == 2 ? SelectColor : LineColor, DashStyles.Solid, KnobsKind.None);
        if (_text != null)
        {
          _text.Draw(context, transformation);
        }

        if (_selectedPoint > 0)
        {
          DrawSelectedPoint(context, transformation, _points[_selectedPoint - 1]);
        }
      }
    }

    /// <summary>
    /// Gets selected graph tool. The angle graph tool or the text annotation
    /// </summary>
    /// <returns>Selected graph tool</returns>
    public override GraphTool GetSelection()
    {
      if (_selectedPart > 0 || _selectedPoint > 0)
      {
        return this;
      }

      return _text.GetSelection();
    }

    /// <summary>
    /// Resets selection of the graph tool and recursively resets the text annotation.
    /// </summary>
    /// <returns>There was a selection reset</returns>
    public override bool ResetSelection()
    {
      var hasSelection = _selectedPart > 0 || _selectedPoint > 0;
      if (hasSelection)
      {
        _selectedPart = 0;
        _selectedPoint = 0;
      }

      return hasSelection || _text.ResetSelection();
    }

    /// <summary>
    /// Moves selected graph tool if it is the part, or its point
    /// </summary>
    /// <param name="shift">Vector of movement on image coordinates</param>
    public override void MoveSelection(Vector shift)
    {
      if (_selectedPoint > 0)
      {
        _points[_selectedPoint - 1] = _points[_selectedPoint - 1] + shift;
        SetPerpendicular(_selectedPoint > 2 ? 1 : 0);
        Calculate();
      }
      else if (_selectedPart > 0)
      {
        for (int j = 0; j < 4; j++)
        {
          _points[4 * (_selectedPart - 1) + j] = _points[4 * (_selectedPart - 1) + j] + shift;
        }

        SetPerpendicular(_selectedPart - 1);
      }

      if (_selectedPart == 1 || _selectedPoint == 2)
      {
        _text.MoveAnchor(shift);
      }
    }

    /// <summary>
    /// Checks the hovering of graph or the text annotation
    /// </summary>
    /// <param name="transformation">Transformation from scale of image to scale of page surface</param>
    /// <param name="mousePoint">Coordinates of mouse cursor</param>
    /// <returns>The graph or the text annotation is hovered</returns>
    public override bool Hover(Transform transformation, Point mousePoint)
    {
      if (IsFinished)
      {
        if (_text.Hover(transformation, mousePoint))
        {
          return true;
        }

        _selectedPoint = 0;
        _selectedPart = 0;
        for (int i = 0; i < 4; i++)
        {
          int j = i > 1 ? i + 2 : i;
          if (PointHovered(transformation, _points[j], mousePoint))
          {
            _selectedPoint = j + 1;
            return true;
          }
        }

        for (int i = 0; i < 4; i++)
        {
          if (LineHovered(transformation, _points[2 * i], _points[2 * i + 1], mousePoint))
          {
            _selectedPart = i > 1 ? 2 : 1;
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Methods shares inner objects for saving as DICOM structured report element.
    /// </summary>
    /// <param name="container">Destination object of tool inner values.</param>
    /// <param name="groupId">Current identifier of group</param>
    public override void TransferDicomObjects(DicomGraphItem container, uint? groupId)
    {
      if (SecondLine)
      {
        DicomStorage.AppendPolyLine(container, new[] { _points[0], _points[1] }, groupId);
        DicomStorage.AppendPolyLine(container, new[] { _points[2], _points[3] }, groupId);
        DicomStorage.AppendPolyLine(container, new[] { _points[4], _points[5] }, groupId);
        DicomStorage.AppendPolyLine(container, new[] { _points[6], _points[7] }, groupId);
        _text.TransferDicomObjects(container, groupId);
      }
    }

    /// <summary>
    /// Static method to parse dicom structured report item as cobb angle tool.
    /// </summary>
    /// <param name="dicom">Related viewer image instance</param>
    /// <param name="elements">dicom structured report item elements</param>
    /// <returns>created tool instance or null</returns>
    public static GraphTool Parse(ViewerDicomImage dicom, List<DicomGraphElement> elements)
    {
      if (elements.Count == 5)
      {
        DicomGraphText text = elements.FirstOrDefault(t => t is DicomGraphText) as DicomGraphText;
        if (text != null)
        {
          DicomGraphObject[] fourPolyLines = elements.Where(t => t is DicomGraphObject graphObject && graphObject.Points.Length == 4).Select(t => t as DicomGraphObject).ToArray();
          if (fourPolyLines.Length == 4)
          {
            CobbAngleGraphTool tool = new CobbAngleGraphTool(dicom, default);
            for (int i = 0; i < 4; i++)
            {
              tool._points[2 * i] = new Point(fourPolyLines[i].Points[0], fourPolyLines[i].Points[1]);
              tool._points[2 * i + 1] = new Point(fourPolyLines[i].Points[2], fourPolyLines[i].Points[3]);
            }

            tool._text = text.CreateGraphTool(dicom) as TextGraphTool;
            tool._text.Parent = tool;
            tool.SecondLine = true;
            tool.Finish();
            return tool;
          }
        }
      }

      return null;
    }
  }
}
