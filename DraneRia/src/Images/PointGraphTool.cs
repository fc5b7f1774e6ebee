/*
 * Draws a single marker point on the image and lets it be selected and dragged once the tool is
 * finished. Hover sets the selection flag. MoveSelection shifts the point only while that flag is
 * set. ResetSelection clears the flag and reports whether it had been set. The point is saved as a
 * one-point polyline.
 */
using System.Windows;
using System.Windows.Media;

namespace DraneRia.Images {
    public class PointGraphTool : GraphTool {
        private Point _point;
        private bool _selectedPoint;

        public PointGraphTool(ViewerDicomSource image, Point point, bool isFinished) : base(image, AnnotationGroup.None, ToolType.Annotations, Layout.ToolElementKind.None, isFinished) {
            _point = point;
        }

        public override string Name => "Point";

        /// <summary>
        /// Any single point counts as valid, so the tool is kept whatever its position.
        /// </summary>
        public override bool IsValid => true;

        public override void Draw(DrawingContext context, Transform transformation) {
            DrawPoint(context, transformation, _point);
            // The highlight is drawn over the plain marker, so the marker is always visible.
            if (_selectedPoint) {
                DrawSelectedPoint(context, transformation, _point);
            }
        }

        public override GraphTool GetSelection() {
            return _selectedPoint ? this : null;
        }

        /// <summary>
        /// Returns whether a selection existed before the reset.
        /// </summary>
        public override bool ResetSelection() {
            var retVal = _selectedPoint;
            if (retVal)
                _selectedPoint = false;
            return retVal;
        }

        public override void MoveSelection(Vector shift) {
            if (_selectedPoint) 
                _point += shift;
        }

        public override bool Hover(Transform transformation, Point mousePoint) {
            // An unfinished point never reports a hover. A finished one stores the hit test result
            // as its selection, so moving off the point deselects it.
            if (IsFinished) {
                return _selectedPoint = PointHovered(transformation, _point, mousePoint);
            }
            return false;
        }

        public override void TransferDicomObjects(DicomGraphItem container, uint? groupId) {
            DicomStorage.AppendPolyLine(container, new[] { _point }, groupId);
        }
    }
}
