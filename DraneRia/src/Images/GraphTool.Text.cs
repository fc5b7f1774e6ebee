/*
 * A text label with an optional anchor point and leader line, used on its own or as the label of a
 * measurement tool set as Parent. Its position is kept as an anchor plus a bounds rectangle for
 * the text. Owning tools move it through UpdatePosition, MoveAnchor and SetAnchor, while user
 * drags go through Hover and MoveSelection. Draw records the drawn text rectangle, which Hover
 * later uses for hit-testing, so hovering reflects the last Draw.
 */
using System.Windows;
using System.Windows.Media;

namespace DraneRia.Images
{
    public class TextGraphTool : GraphTool
    {
        private AlignmentX _alignmentX;
        private Point? _anchorPoint;
        private bool _isAnchorVisible;
        private Rect? _bounds;

        private bool _selectedBody;
        /// <summary>
        /// Set when the anchor is hovered, which happens only for a standalone label with a visible
        /// anchor.
        /// </summary>
        private bool _selectedPoint;

        /// <summary>
        /// Rectangle returned by the last DrawText call.
        /// </summary>
        private Rect _textRect;

        public TextGraphTool(ViewerDicomSource image, string text, GraphTool parent, Point? anchorPoint, bool isAnchorVisible, Rect? bounds, AlignmentX alignmentX)
            : base(image, AnnotationGroup.None, ToolType.Annotations, Layout.ToolElementKind.None, true)
        {
            Text = text;
            _alignmentX = alignmentX;
            _isAnchorVisible = isAnchorVisible;
            _anchorPoint = anchorPoint;
            _bounds = bounds;
            Parent = parent;
        }

        public TextGraphTool(ViewerDicomSource image, string text, GraphTool parent, Point anchorPoint, Point textPoint, AlignmentX alignmentX = AlignmentX.Left)
            : base(image, AnnotationGroup.None, ToolType.Annotations, Layout.ToolElementKind.None, true)
        {
            Text = text;
            Parent = parent;
            UpdatePosition(anchorPoint, textPoint, alignmentX);
        }

        public override string Name { get { return "Text Annotation"; } }

        public string Text { get; set; }

        public void UpdatePosition(Point anchorPoint, Point textPoint, AlignmentX alignmentX)
        {
            _anchorPoint = anchorPoint;
            // The bounds are a 2x2 box centered on textPoint. The leader is shown only when the
            // anchor and the text point are more than 3 apart, so callers passing a text point
            // 0.001 away get a bare label.
            _bounds = new Rect(textPoint.X - 1, textPoint.Y - 1, 2, 2);
            _alignmentX = alignmentX;
            _isAnchorVisible = (anchorPoint - textPoint).Length > 3;
        }

        public override bool IsValid
        {
            get { return !string.IsNullOrEmpty(Text); }
        }

        public override void Draw(DrawingContext context, Transform transformation)
        {
            _textRect = DrawText(context, transformation, Text, _anchorPoint, _isAnchorVisible, _bounds, _alignmentX, 
                _selectedBody ? GraphTool.SelectColor : TextColor);
            // A parent moves its child label's anchor itself, so only a standalone label shows a
            // selectable anchor knob.
            if (Parent == null && _anchorPoint.HasValue && _isAnchorVisible && _selectedPoint)
            {
                DrawSelectedPoint(context, transformation, _anchorPoint.Value);
            }
        }

        public override GraphTool GetSelection()
        {
            if (!_selectedBody && !_selectedPoint)
            {
                return null;
            }

            return this;
        }

        public override bool ResetSelection()
        {
            bool result = _selectedBody || _selectedPoint;
            if (result)
            {
                _selectedBody = false;
                _selectedPoint = false;
            }
            return result;
        }

        private void UpdateAnchorVisibility()
        {
            // Uses a 10-unit threshold, measured to the text point derived from the bounds and
            // alignment; callers reach it only when an anchor is set.
            _isAnchorVisible = (_anchorPoint.Value - GetTextPoint(_anchorPoint, _bounds, _alignmentX)).Length > 10;
        }

        public void MoveAnchor(Vector shift)
        {
            if (_anchorPoint.HasValue)
            {
                _anchorPoint = _anchorPoint + shift;
                UpdateAnchorVisibility();
            }
        }

        public void SetAnchor(Point point)
        {
            if (_anchorPoint.HasValue)
            {
                _anchorPoint = point;
                UpdateAnchorVisibility();
            }
        }

        public override void MoveSelection(Vector shift)
        {
            if (_selectedBody)
            {
                if (!_bounds.HasValue)
                {
                    // A label with no bounds starts from a 2x2 box at its anchor before the shift
                    // is applied.
                    _bounds = new Rect(_anchorPoint.Value.X - 1, _anchorPoint.Value.Y - 1, 2, 2);
                }
                _bounds = new Rect(_bounds.Value.TopLeft + shift, _bounds.Value.Size);
                if (_anchorPoint.HasValue)
                {
                    UpdateAnchorVisibility();
                }
            }

            if (_selectedPoint)
            {
                _anchorPoint = _anchorPoint.Value + shift;
                UpdateAnchorVisibility();
            }
        }

        public override bool Hover(Transform transformation, Point mousePoint)
        {
            if (IsFinished)
            {
                // Body hit-testing compares the mouse point with _textRect as it was last drawn.
                _selectedBody = _textRect.Contains(mousePoint);
                if (!_selectedBody && Parent == null && _anchorPoint.HasValue && _isAnchorVisible)
                {
                    _selectedPoint = PointHovered(transformation, _anchorPoint.Value, mousePoint);
                }
            }
            return _selectedBody || _selectedPoint;
        }

        public override void TransferDicomObjects(DicomGraphItem container, uint? groupId)
        {
            // Empty text writes nothing, in line with IsValid.
            if (!string.IsNullOrEmpty(Text))
            {
                DicomGraphElement element = DicomStorage.CreateText(Text, _anchorPoint, _isAnchorVisible, _alignmentX, _bounds, groupId);
                if (element != null)
                {
                    container.Elements.Add(element);
                }
            }
        }
    }
}
