namespace DraneRia.Images
{
  using System.Numerics;
  using System.Windows;
  using System.Windows.Media;
  using Layout;

  /// <summary>
  /// The graph tool to show intersection of slice plane of another image with current image plane
  /// </summary>
  public class Cursor3DGraphTool : GraphTool
  {
    /// <summary>
    /// Center of cross
    /// </summary>
    private Point _center;

    /// <summary>
    /// Indicates the point out of slice
    /// </summary>
    private bool _outOfSlice;

    /// <summary>
    /// Gets the point of intersection in the patient coordinate mapping
    /// </summary>
    public Vector3 PatientPoint { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="Cursor3DGraphTool"/> class
    /// </summary>
    /// <param name="patientPoint">Point of intersection in patient coordinate</param>
    /// <param name="outOfSlice">Indicates the point out of slice</param>
    /// <param name="dicom">Viewer uses the decorator to obtain dicom image of slice</param>
    public Cursor3DGraphTool(Vector3 patientPoint, bool outOfSlice, ViewerDicomSource dicom)
      : base(null, AnnotationGroup.None, ToolType.Measurement, ToolElementKind.None, true)
    {
      PatientPoint = patientPoint;
      // The patient point is mapped to image coordinates once. Later changes to the slice geometry
      // do not move the cross.
      _center = dicom.Dicom3DInfo.PatientToImage(patientPoint);
      _outOfSlice = outOfSlice;
    }

    /// <summary>
    /// Gets the name of graph tool
    /// Used to print it in settings and user interfaces
    /// </summary>
    public override string Name
    {
      get
      {
        return null;
      }
    }

    /// <summary>
    /// Indicates to which position on image it is possible to evaluate the tool
    /// </summary>
    public override bool IsValid
    {
      get
      {
        // Valid at any position on the image.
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
      // Orange-red marks a point that lies outside this slice.
      var color = _outOfSlice ? Colors.OrangeRed : Colors.Cyan;
      // The centre is kept in image coordinates and mapped to page scale only here, so the cross
      // keeps the same on-screen size at any zoom.
      Point cursor = transformation.Transform(_center);
      // Each arm runs from 5 to 15 page units out from the centre, leaving a 10-unit gap so the
      // intersection point itself stays visible. For a cursor at (100, 100), the upper arm goes
      // from (100, 95) to (100, 85).
      DrawLine(context, null, new[] { new Point(cursor.X, cursor.Y - 5), new Point(cursor.X, cursor.Y - 15) }, 2, color, DashStyles.Solid, KnobsKind.None);
      DrawLine(context, null, new[] { new Point(cursor.X, cursor.Y + 5), new Point(cursor.X, cursor.Y + 15) }, 2, color, DashStyles.Solid, KnobsKind.None);
      DrawLine(context, null, new[] { new Point(cursor.X - 5, cursor.Y), new Point(cursor.X - 15, cursor.Y) }, 2, color, DashStyles.Solid, KnobsKind.None);
      DrawLine(context, null, new[] { new Point(cursor.X + 5, cursor.Y), new Point(cursor.X + 15, cursor.Y) }, 2, color, DashStyles.Solid, KnobsKind.None);
    }

    /// <summary>
    /// Methods shares inner objects for saving as DICOM structured report element. (Just a stub method)
    /// </summary>
    /// <param name="container">Destination object of tool inner values.</param>
    /// <param name="groupId">Current identifier of group</param>
    public override void TransferDicomObjects(DicomGraphItem container, uint? groupId)
    {
    }
  }
}
