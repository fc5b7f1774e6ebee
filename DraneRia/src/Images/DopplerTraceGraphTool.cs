namespace DraneRia.Images
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Windows;
  using System.Windows.Media;
  using Layout;

  /// <summary>
  /// The graph tool to measure blood velocity
  /// <see href="https://en.wikipedia.org/wiki/Doppler_echocardiography"/>
  /// </summary>
  public class DopplerTraceGraphTool : GraphTool
  {
    /// <summary>
    /// Measurement points list
    /// The first point and considered lastest are fixed zero level reference
    /// </summary>
    private List<Point> _points;

    /// <summary>
    /// Text measurement results
    /// </summary>
    private TextGraphTool _text;

    /// <summary>
    /// Indicates the hover on body of line
    /// </summary>
    private bool _selectedBody;

    /// <summary>
    /// Index of selected point
    /// </summary>
    private int _selectedPoint;

    /// <summary>
    /// Region of doppler trace measurement
    /// </summary>
    private DicomRegion _region;

    /// <summary>
    /// Initializes a new instance of the <see cref="DopplerTraceGraphTool"/> class
    /// </summary>
    /// <param name="image">Viewer uses the decorator to obtain dicom image of doppler trace measurement</param>
    /// <param name="region">Dicom doppler trace region</param>
    /// <param name="startPoint">Coordinates of measurement start</param>
    public DopplerTraceGraphTool(ViewerDicomSource image, DicomRegion region, Point startPoint)
       : base(image, AnnotationGroup.DopplerTrace, ToolType.Measurement, ToolElementKind.DopplerTraceTool)
    {
      _region = region;
      double v0 = (_region.RefPixelY0 + _region.LocMinY0);
      _points = new List<Point>() { new Point(startPoint.X, v0), startPoint, startPoint, startPoint };
      _text = new TextGraphTool(Image, string.Empty, this, startPoint, startPoint, AlignmentX.Center);
    }

    /// <summary>
    /// Gets the name of graph tool
    /// Used to print it in settings and user interfaces
    /// </summary>
    public override string Name
    {
      get
      {
        return "Doppler Trace";
      }
    }

    /// <summary>
    /// Recalculates parameter of measured line
    /// </summary>
    private void Calculate()
    {
      string unitsY, unitsX;
      double resY = 1;
      if (_region.UnitsY == "cm/s")
      {
        unitsY = "m/s";
        unitsX = "m";
        resY = 100;
      }
      else
      {
        unitsY = _region.UnitsY;
        int sep = unitsY.IndexOf('/');
        unitsX = sep > 0 ? unitsY.Substring(0, sep) : unitsY + "s";
      }

      double maxV = 0, sm = 0;
      Point p1 = _points[1];
      var x1 = p1.X;
      var x2 = x1;
      for (int i = 2; i < _points.Count - 1; i++)
      {
        var v = Math.Abs(_points[i].Y - _points[0].Y) * _region.DeltaY;
        if (maxV < v)
        {
          maxV = v;
        }

        if (_points[i].X > x2)
        {
          x2 = _points[i].X;
        }
        else if (_points[i].X < x1)
        {
          x1 = _points[i].X;
        }

        sm += (_points[i].X - _points[i - 1].X) * (_points[i].Y + _points[i - 1].Y - 2 * _points[0].Y) * _region.DeltaX * _region.DeltaY / 2;
      }

      sm = Math.Abs(sm);
      var sec = Math.Abs(x2 - x1) * _region.DeltaX;
      var meanV = sm / sec / resY;
      maxV /= resY;
      var maxGradient = 4 * maxV * maxV;
      var meanGradient = 4 * meanV * meanV;
      MeasureEvent(MeasureId, 0, Math.Round(sm / resY, 3), unitsX);
      MeasureEvent(MeasureId, 1, Math.Round(maxV, 3), unitsY);
      MeasureEvent(MeasureId, 2, Math.Round(meanV, 3), unitsY);
      MeasureEvent(MeasureId, 3, Math.Round(maxGradient, 3), "mmHg");
      MeasureEvent(MeasureId, 4, Math.Round(meanGradient, 3), "mmHg");
      _text.Text = $"S: {sm / resY:F3} {unitsX}2\nV max: {maxV:F3} {unitsY}\nV avg: {meanV:F3} {unitsY}\nP max {maxGradient:F3} mmHg\nP avg {meanGradient:F3} mmHg";
    }

    /// <summary>
    /// Adds new measurement point
    /// </summary>
    /// <param name="point">Point coordinates</param>
    public void AddPoint(Point point)
    {
      int count = _points.Count;
      if ((_points[count - 2] - _points[count - 3]).Length > 3)
      {
        _points.Insert(count - 2, point);
      }
      else
      {
        _points[count - 2] = point;
      }

      Calculate();
    }

    /// <summary>
    /// Sets current measurement point
    /// </summary>
    /// <param name="point">Point coordinates</param>
    public void SetPoint(Point point)
    {
      _points[_points.Count - 2] = point;
      UpdateBoundPoints();
      Calculate();
    }

    /// <summary>
    /// Sets current (last) point position to zero level reference and updates measurement text position
    /// </summary>
    private void UpdateBoundPoints()
    {
      int count = _points.Count - 1;
      _points[0] = new Point(_points[1].X, _points[0].Y);
      _points[count] = new Point(_points[count - 1].X, _points[0].Y);
      Point t = new Point(_points[0].X + (_points[count].X - _points[0].X) / 2, _points[0].Y);
      if (IsFinished)
      {
        _text.SetAnchor(t);
      }
      else
      {
        _text.UpdatePosition(t, new Point(t.X, t.Y + (_points[1].Y > _points[0].Y ? -0.001 : 0.001)), AlignmentX.Center);
      }
    }

    /// <summary>
    /// Apply final state to measurement tool.
    /// Removes last unreal measurement point.
    /// </summary>
    public override void Finish()
    {
      base.Finish();
      int count = _points.Count;
      if (count > 3)
      {
        if ((_points[count - 2] - _points[count - 3]).Length <= 3)
        {
          _points.RemoveAt(count - 1);
        }

        UpdateBoundPoints();
        Calculate();
      }
    }

    /// <summary>
    /// Indicates to which position on image it is possible to evaluate the tool
    /// </summary>
    public override bool IsValid
    {
      get
      {
        return (_points[0] - _points.Last()).Length > 3;
      }
    }

    /// <summary>
    /// Draws graph on page surface
    /// </summary>
    /// <param name="context">Drawing context of page surface</param>
    /// <param name="transformation">Transformation from scale of image to scale of page surface</param>
    public override void Draw(DrawingContext context, Transform transformation)
    {
      if (!IsFinished || _selectedBody || _selectedPoint > 0)
      {
        DrawRegions(context, transformation);
      }

      DrawLine(context, transformation, _points.ToArray(), _points.Count, _selectedBody ? SelectColor : LineColor, DashStyles.Solid, KnobsKind.Inner);
      _text.Draw(context, transformation);
      if (_selectedPoint > 0)
      {
        DrawSelectedPoint(context, transformation, _points[_selectedPoint - 1]);
      }
    }

    /// <summary>
    /// Gets selected graph tool. The angle graph tool or the text annotation
    /// </summary>
    /// <returns>Selected graph tool</returns>
    public override GraphTool GetSelection()
    {
      if (_selectedBody || _selectedPoint > 0)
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
      var hasSelection = _selectedBody || _selectedPoint > 0;
      if (hasSelection)
      {
        _selectedBody = false;
        _selectedPoint = 0;
      }

      return hasSelection || _text.ResetSelection();
    }

    /// <summary>
    /// Moves selected graph tool
    /// </summary>
    /// <param name="shift">Vector of movement on image coordinates</param>
    public override void MoveSelection(Vector shift)
    {
      if (_selectedPoint > 0)
      {
        _points[_selectedPoint - 1] = _points[_selectedPoint - 1] + shift;
        if (_selectedPoint == 2 || _selectedPoint == _points.Count - 1)
        {
          UpdateBoundPoints();
        }

        Calculate();
      }
      else if (_selectedBody)
      {
        var count = _points.Count;
        for (int i = 1; i < count - 1; i++)
        {
          _points[i] = _points[i] + shift;
        }

        UpdateBoundPoints();
        Calculate();
      }

      if (_selectedBody || _selectedPoint == 1)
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
        _selectedBody = false;
        int count = _points.Count;
        for (int i = 1; i < count - 1; i++)
        {
          if (PointHovered(transformation, _points[i], mousePoint))
          {
            _selectedPoint = i + 1;
            return true;
          }
        }

        for (int i = 1; i < count; i++)
        {
          if (LineHovered(transformation, _points[i - 1], _points[i], mousePoint))
          {
            _selectedBody = true;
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
      DicomStorage.AppendPolyLine(container, _points.ToArray(), groupId);
      _text.TransferDicomObjects(container, groupId);
    }

    /// <summary>
    /// Static method to parse dicom structured report item as doppler trace tool.
    /// </summary>
    /// <param name="dicom">Related viewer image instance</param>
    /// <param name="elements">dicom structured report item elements</param>
    /// <returns>created tool instance or null</returns>
    public static GraphTool Parse(ViewerDicomImage dicom, List<DicomGraphElement> elements)
    {
      if (elements.Count == 2)
      {
        DicomGraphObject polyLine = elements.FirstOrDefault(t => t is DicomGraphObject) as DicomGraphObject;
        DicomGraphObject dicomGraphObject = polyLine;
        if (polyLine != null && dicomGraphObject.Points.Length > 7)
        {
          DicomGraphText text = elements.FirstOrDefault(t => t is DicomGraphText) as DicomGraphText;
          if (text != null)
          {
            DicomRegion region = dicom.GetDopplerRegion((int)dicomGraphObject.Points[2], (int)dicomGraphObject.Points[3]);
            if (region != null)
            {
              int count = dicomGraphObject.Points.Length / 2;
              List<Point> points = new List<Point>(count);
              for (int i = 0; i < count; i++)
              {
                points.Add(new Point(dicomGraphObject.Points[i * 2], dicomGraphObject.Points[i * 2 + 1]));
              }

              DopplerTraceGraphTool tool = new DopplerTraceGraphTool(dicom, region, points[1]);
              tool.Finish();
              tool._text = text.CreateGraphTool(dicom) as TextGraphTool;
              tool._text.Parent = tool;
              tool._points = points;
              return tool;
            }
          }
        }
      }

      return null;
    }
  }
}
