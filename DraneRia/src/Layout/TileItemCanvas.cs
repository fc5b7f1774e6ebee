/*
 * Each WinForms mouse event is rebuilt as a WPF event argument, with ParentTile as its source, and
 * handed to the global ToolManager together with that tile. Mouse capture on the tile's visual
 * host spans each press-to-release sequence. Window painting messages are answered directly so
 * that no background is drawn. ParentTile must be set before mouse input arrives, because every
 * handler uses it.
 */
using System;
using System.Windows.Forms;
using System.Windows.Input;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;

// A WinForms control over the tile that forwards its mouse events, as WPF mouse events for the parent tile, to the tool manager.

namespace DraneRia.Layout
{
	/// <summary>
	/// Surface control of a tile that forwards the mouse input to the tools.
	/// </summary>
	public class TileItemCanvas:Control
	{
        private const int WM_PAINT = 0x000F;
        private const int WM_ERASEBKGND = 0x0014;

        public TileItemCanvas():base()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Any value not matched by a case, such as None during a plain move or a combination of
        /// buttons, yields Left.
        /// </summary>
        private MouseButton GetMouseBtn(MouseButtons from)
        {
            switch(from)
            {
                case MouseButtons.Left:
                    return MouseButton.Left;
                case MouseButtons.Right:
                    return MouseButton.Right;
                case MouseButtons.Middle:
                    return MouseButton.Middle;
                case MouseButtons.XButton1:
                    return MouseButton.XButton1;
                case MouseButtons.XButton2:
                    return MouseButton.XButton2;
            }
            // never happens.
            return MouseButton.Left;
        }
        private MouseButtonEventArgs GetMouseArgs(MouseEventArgs e)
        {
            // Timestamp 0 is passed, and every converted event, including moves and releases,
            // carries MouseDownEvent as its routed event.
            MouseButtonEventArgs eleArgs = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, GetMouseBtn(e.Button)) {RoutedEvent = Mouse.MouseDownEvent, Source = ParentTile };
            // ClickCount has no public setter, so reflection writes the WinForms click count into
            // it, for example 2 on a double-click.
            eleArgs.GetType().GetProperty("ClickCount").SetValue(eleArgs, e.Clicks);   // only settable by system.
            return eleArgs;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Capture is taken before the tool handles the press and released in OnMouseUp only
            // after the tool handles the release, so the whole sequence runs under capture.
            ParentTile.TileVisualHost.CaptureMouse();
            AppManager.Instance.ToolManager.MouseDown(ParentTile, GetMouseArgs(e));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            AppManager.Instance.ToolManager.MouseUp(ParentTile, GetMouseArgs(e));
            ParentTile.TileVisualHost.ReleaseMouseCapture();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            AppManager.Instance.ToolManager.MouseMove(ParentTile, GetMouseArgs(e));
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The WinForms wheel delta is passed unchanged, with timestamp 0.
            AppManager.Instance.ToolManager.MouseWheel(ParentTile, new MouseWheelEventArgs(Mouse.PrimaryDevice, 0, e.Delta));
        }

        /// <summary>
        /// Gets or sets the ParentTile object which generates the actual image 
        /// </summary>
        public TileItem ParentTile { get; set; }

        #region components
        private void InitializeComponent()
		{
			this.SuspendLayout();
			//
			// TileItemCanvas
			//
			this.Name = "TileItemCanvas";
			this.ResumeLayout(false);

		}
        #endregion

        // suppress background erase.
        #region Message Filter
        protected override void WndProc(ref Message m)
        {
            // WM_PAINT goes straight to DefWndProc, skipping the control's own paint handling, and
            // WM_ERASEBKGND returns 1 to report the background as already erased so it is not
            // cleared.
            switch (m.Msg)
            {
                case WM_PAINT:  //Suppress
                    m.Result = IntPtr.Zero;
                    DefWndProc(ref m);
                    break;
                case WM_ERASEBKGND:  //Suppress
                    m.Result = (IntPtr)1;
                    DefWndProc(ref m);
                    break;
                default:
                    base.WndProc(ref m);
                    break;
            }
        }
        #endregion
    }
}
