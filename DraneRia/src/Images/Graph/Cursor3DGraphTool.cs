namespace DraneRia.Images.Graph
{
    using System.Collections.Generic;
    using System.Numerics;
    using System.Windows;
    using System.Windows.Media;

    using DraneRia.Drawing;
    using DraneRia.Layout.ToolManagment;

    /// <summary>
    /// This class implements a tool for drawing a 3D cursor.
    /// </summary>
    public class Cursor3DGraphTool : GraphTool
    {
        #region private Members
        private Point _center;
        private bool _outOfSlice;
        #endregion
        #region public Properties
        /// <summary>
        /// Gets the patient point the 3DCursor stands for.
        /// </summary>
        public Vector3 PatientPoint
        {
            get;
            private set;
        }

        #endregion
        #region constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="Cursor3DGraphTool"/> class.
        /// </summary>
        /// <param name="patientPoint">
        /// The patient point the cursor stands for.
        /// </param>
        /// <param name="outOfSlice">
        /// <c>true</c>, if the slice does not have the patient point in its plane, otherwise <c>false</c>.
        /// </param>
        /// <param name="dicom">
        /// The DICOM source object.
        /// </param>
        public Cursor3DGraphTool(Vector3 patientPoint, bool outOfSlice, ViewerDicomSource dicom)
            : base(null, ToolType.Measurement, ToolElementKind.None, true)
        {
            this.PatientPoint = patientPoint;
            // The patient point is mapped into image coordinates once here; a later change to the
            // slice geometry does not move the cursor.
            this._center = dicom.Dicom3DInfo.PatientToImage(patientPoint);
            this._outOfSlice = outOfSlice;
        }
        #endregion
        #region public methods
        /// <summary>
        /// Always valid, since the cursor is built from a given point and not from user input that
        /// could be incomplete.
        /// </summary>
        public override bool IsValid => true;

        #endregion
        #region GraphTool overrides
        /// <summary>
        /// Draws the 3DCursor into the graphics context.
        /// </summary>
        /// <param name="context">
        /// The dawing context to be drawn into.
        /// </param>
        /// <param name="transformation">
        /// The actual transformation of the image calculated so faor.
        /// </param>
        public override void Draw(DrawingContext context, Transform transformation)
        {
            // Orange-red shows that the patient point lies outside this slice's plane; cyan shows
            // that it lies within it.
            var c = this._outOfSlice ? Colors.OrangeRed : Colors.Cyan;
            // The center is transformed at draw time, so the crosshair keeps its screen size of 5
            // to 15 pixels from the center at any zoom.
            var cc = transformation.Transform(this._center);
            // Four arms leave a 5-pixel gap around the center so the marked pixel itself stays
            // visible.
            GraphTool.DrawLine(context, null, new List<Point> { new Point(cc.X, cc.Y - 5), new Point(cc.X, cc.Y - 15) }, 2, c);
            GraphTool.DrawLine(context, null, new List<Point> { new Point(cc.X, cc.Y + 5), new Point(cc.X, cc.Y + 15) }, 2, c);
            GraphTool.DrawLine(context, null, new List<Point> { new Point(cc.X - 5, cc.Y), new Point(cc.X - 15, cc.Y) }, 2, c);
            GraphTool.DrawLine(context, null, new List<Point> { new Point(cc.X + 5, cc.Y), new Point(cc.X + 15, cc.Y) }, 2, c);
        }
        /// <summary>
        /// Left empty, so the cursor is never written into DICOM storage.
        /// </summary>
        public override void TransferDicomObjects(DicomStorage storage)
        {
        }
        #endregion
    }
}
