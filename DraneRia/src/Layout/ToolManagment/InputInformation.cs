/*
 * Carries one input event: mouse buttons and their state, click count, location, modifier keys,
 * keyboard key and the target tile. CompareTo serves as a match test against map table entries,
 * not as an ordering.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace DraneRia.Layout.ToolManagment
{
    public class InputInformation : IInputInformation, IComparable
    {
        /// <summary>
        /// Defaults to a single click with no right single click, so map entries that do not set a
        /// click count expect one click.
        /// </summary>
        public InputInformation()
        {
            RightSingleClick = false;
            MouseClickCount = 1;
        }

        public Controls.TileItem TileItem { get; set; }

        public bool MouseMove { get; set; }

        public bool RightSingleClick { get; set; }

        public ActiveMouseButtonState ActiveMouseButtonState { get; set; }

        public MouseButton ActiveMouseButton { get; set; }

        public int MouseClickCount { get; set; }

        public Point MouseLocation { get; set; }

        public ModifierKeys ActiveModifiersKeys { get; set; }

        public Key KeyboardKey { get; set; }

        #region Implementation of IComparable

        /// <summary>
        /// Returns 1 for null, 0 for a match and -1 otherwise; it never returns 1 for a non-null
        /// value. Input that is not moving matches when the modifiers, button state, button and key
        /// are all equal, and the left button also needs equal click counts: a left double click
        /// (count 2) against a single-click entry gives -1. Any two move events match whatever
        /// their other fields hold. Location, tile and the right-single-click flag are never
        /// compared.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null)
            {
                return 1;
            }

            InputInformation inputInfo2 = obj as InputInformation;

            if (inputInfo2 != null)
            {
                if (ActiveModifiersKeys.CompareTo(inputInfo2.ActiveModifiersKeys) == 0 &&
                    ActiveMouseButtonState == inputInfo2.ActiveMouseButtonState &&
                    MouseMove == inputInfo2.MouseMove &&
                    !MouseMove &&
                    ActiveMouseButton.CompareTo(inputInfo2.ActiveMouseButton) == 0 &&
                    KeyboardKey == inputInfo2.KeyboardKey)
                {
                    if (ActiveMouseButton == MouseButton.Left && MouseClickCount != inputInfo2.MouseClickCount)
                    {
                        return -1;
                    }

                    return 0;
                }
                else
                {
                    if (MouseMove && MouseMove == inputInfo2.MouseMove)
                    {
                        return 0;
                    }
                }
            }

            return -1;
        }

        #endregion
    }
}
