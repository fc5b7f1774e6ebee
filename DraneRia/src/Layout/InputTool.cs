using System.Windows;
using System.Windows.Input;
using DraneRia.Images;

namespace DraneRia.Layout
{
    /// <summary>
    /// Base of the mouse tools the ToolManager hands presses, moves, releases and wheel turns to.
    /// The press stores the tile and the point; a tool stays active until it cancels, so tools that
    /// take several clicks (angle, path) keep receiving the mouse between them.
    /// </summary>
    public abstract class InputTool
    {
        protected TileItem _tileItem;
        protected Point _startPoint;
        protected bool _sameTileControl;

        /// <summary>
        /// True while the tool is in the middle of an operation.
        /// </summary>
        public bool IsActive { get; protected set; }

        /// <summary>
        /// True when the tool may work while the tile plays its cine loop.
        /// </summary>
        public bool ContinuePlaying { get; protected set; }

        /// <summary>
        /// The pressed tile shows an image.
        /// </summary>
        protected bool IsValidTool
        {
            get { return _tileItem != null && _tileItem.Image != null; }
        }

        /// <summary>
        /// The pressed tile shows a DICOM image, which can hold measurements and annotations.
        /// </summary>
        protected bool IsValidDraw
        {
            get { return IsValidTool && _tileItem.Image.ImageSource is ViewerDicomSource; }
        }

        public virtual void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            _tileItem = tileItem;
            _startPoint = mouseArgs.GetPosition(tileItem);
            _sameTileControl = true;
            IsActive = true;
        }

        public virtual void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
        {
            // Moves count only over the tile control the operation started on.
            _sameTileControl = IsActive && _tileItem != null && tileItem != null && tileItem.TileControl == _tileItem.TileControl;
        }

        public virtual void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
        }

        /// <summary>
        /// Returns true when the tool used the wheel itself.
        /// </summary>
        public virtual bool MouseWheel(TileItem tileItem, MouseWheelEventArgs mouseArgs)
        {
            return false;
        }

        public virtual void Cancel()
        {
            IsActive = false;
            _sameTileControl = false;
            if (_tileItem != null)
            {
                _tileItem.Cursor = null;
            }
            _tileItem = null;
        }

        /// <summary>
        /// Called when the tool is selected for a mouse button; false refuses the selection.
        /// </summary>
        public virtual bool Activate()
        {
            return true;
        }

        public TileControl GetTileControl()
        {
            return _tileItem != null ? _tileItem.TileControl : null;
        }
    }
}
