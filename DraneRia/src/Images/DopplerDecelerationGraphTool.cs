namespace DraneRia.Images
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Windows;
  using System.Windows.Media;
  using Layout;

  /// <summary>
  /// The graph tool to measure a decrease of blood velocity
  /// <see href="https://en.wikipedia.org/wiki/Doppler_echocardiography"/>
  /// </summary>
  public class DopplerDecelerationGraphTool : GraphTool
  {
    /// <summary>
    /// Array of points
    /// parts:
    /// 0 - 3: top line part
    /// 4 - 7: bottom line part
    /// </summary>
    private Point[] _points;

    /// <summary>
    /// The text of measured parameters
    /// </summary>
    private TextGraphTool _text;

    /// <summary>
    /// Region of doppler trace measurement
    /// </summary>
    private DicomRegion _region;

    /// <summary>
    /// Indicates the hover on body of line
    /// </summary>
    private bool _selectedBody;

    /// <summary>
    /// Index of selected point
    /// </summary>
    private int _selectedPoint;

    /// <summary>
    /// Initializes a new instance of the <see cref="DopplerDecelerationGraphTool"/> class
    /// </summary>
    /// <param name="image">Viewer uses the decorator to obtain dicom image of doppler trace measurement</param>
    /// <param name="region">Dicom doppler trace region</param>
    /// <param name="startPoint">Coordinates of measurement start</param>
    public DopplerDecelerationGraphTool(ViewerDicomSource image, DicomRegion region, Point startPoint)
       : base(image, AnnotationGroup.DopplerDeceleration, ToolType.Measurement, ToolElementKind.DopplerDecelerationTool)
    {
      _region = region;
      double width = Image.Image.Height / 80d;
      double v0 = (_region.RefPixelY0 + _region.LocMinY0);
      _points = new Point[] { new Point(startPoint.X, v0), new Point(startPoint.X + width, v0 + (startPoint.Y > v0 ? -2 * width : 2 * width)), new Point(startPoint.X - width, v0 + (startPoint.Y > v0 ? -2 * width : 2 * width)), new Point(startPoint.X, v0), startPoint, new Point(startPoint.X + width, startPoint.Y + (startPoint.Y > v0 ? 2 * width : -2 * width)), new Point(startPoint.X - width, startPoint.Y + (startPoint.Y > v0 ? 2 * width : -2 * width)), startPoint };
      _text = new TextGraphTool(Image, string.Empty, this, startPoint, startPoint, AlignmentX.Left);
      Calculate();
    }

    /// <summary>
    /// Gets the name of graph tool
    /// Used to print it in settings and user interfaces
    /// </summary>
    public override string Name
    {
      get
      {
        return "Doppler Deceleration";
      }
    }

    /// <summary>
    /// Sets the end of measurement
    /// </summary>
    /// <param name="point">New position of measurement end</param>
    public void SetEnd(Point point)
    {
      var dx = point.X - _points[0].X;
      for (int i = 0; i < 4; i++)
      {
        _points[i] = new Point(_points[i].X + dx, _points[i].Y);
      }

      Calculate();
      UpdatePositions();
    }

    /// <summary>
    /// Recalculates parameter of measured line
    /// </summary>
    private void Calculate()
    {
      string unitsY;
      Point p1 = _points[0];
      Point p5 = _points[4];
      double vmax = Math.Abs(p5.Y - p1.Y) * _region.DeltaY;
      if (_region.UnitsY == "cm/s")
      {
        unitsY = "m/s";
        vmax /= 100;
      }
      else
      {
        unitsY = _region.UnitsY;
      }

      double sec = Math.Abs(p5.X - p1.X) * _region.DeltaX;
      double slope = (int)(10000 * sec) != 0 ? vmax / sec : double.NaN;
      MeasureEvent(MeasureId, 0, Math.Round(vmax, 3), unitsY);
      MeasureEvent(MeasureId, 1, Math.Round(sec, 3), "sec");
      MeasureEvent(MeasureId, 2, Math.Round(slope, 3), unitsY);
      MeasureEvent(MeasureId, 3, Math.Round(sec * 0.29, 3), "sec");
      _text.Text = $"V: {vmax:F3} {unitsY}\nMV dec time: {sec:F3} sec\nMV dec slope: {slope:F3} {unitsY}2\nPHT: {sec * 0.29:F3} sec";
    }

    /// <summary>
    /// Updates text annotation position
    /// </summary>
    private void UpdatePositions()
    {
      if (IsFinished)
      {
        _text.SetAnchor(_points[4]);
      }
      else
      {
        _text.UpdatePosition(_points[4], new Point(_points[4].X, _points[4].Y + 0.001), _points[0].X > _points[4].X ? AlignmentX.Right : AlignmentX.Left);
      }
    }

    /// <summary>
    /// Indicates to which position on image it is possible to evaluate the tool
    /// </summary>
    public override bool IsValid
    {
      get
      {
        return true;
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

      DrawLine(context, transformation, _points, _points.Length, _selectedBody ? SelectColor : LineColor, DashStyles.Solid, KnobsKind.Ends);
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
        if (_selectedPoint == 1)
        {
          shift.Y = 0;
        }

        for (int j = 0; j < 4; j++)
        {
          _points[(_selectedPoint > 1 ? 4 : 0) + j] = _points[(_selectedPoint > 1 ? 4 : 0) + j] + shift;
        }

        UpdatePositions();
        Calculate();
      }
      else if (_selectedBody)
      {
        shift.Y = 0;
        for (int j = 0; j < 8; j++)
        {
          _points[j] = _points[j] + shift;
        }

        UpdatePositions();
      }

      if (_selectedBody || _selectedPoint == 4)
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
        for (int i = 0; i < 2; i++)
        {
          if (PointHovered(transformation, _points[i * 4], mousePoint))
          {
            _selectedPoint = i * 4 + 1;
            return true;
          }
        }

        for (int i = 1; i < _points.Length; i++)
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
      DicomStorage.AppendPolyLine(container, _points, groupId);
      _text.TransferDicomObjects(container, groupId);
    }

    /// <summary>
    /// Static method to parse dicom structured report item as doppler deceleration tool.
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
        if (polyLine != null && dicomGraphObject.Points.Length == 16)
        {
          DicomGraphText text = elements.FirstOrDefault(t => t is DicomGraphText) as DicomGraphText;
          if (text != null)
          {
            DicomRegion region = dicom.GetDopplerRegion((int)dicomGraphObject.Points[2], (int)dicomGraphObject.Points[3]);
            if (region != null)
            {
              var tool = new DopplerDecelerationGraphTool(dicom, region, new Point(dicomGraphObject.Points[2], dicomGraphObject.Points[3]));
              tool._text = text.CreateGraphTool(dicom) as TextGraphTool;
              tool._text.Parent = tool;
              for (int i = 0; i < 8; i++)
              {
                tool._points[i] = new Point(dicomGraphObject.Points[i * 2], dicomGraphObject.Points[i * 2 + 1]);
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
