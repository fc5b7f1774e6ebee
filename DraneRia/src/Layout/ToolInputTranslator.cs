/*
 * Turns raw mouse and keyboard events into InputInformation records and passes each one to
 * InputCommandManager.MapInputData, one call per event. The mouse methods also track a pending
 * right-button press in _rightClickState so that its release can be marked as a single right
 * click. That state is set on a right-button Down, flagged as moved by SetMouseMoved or by a move
 * reported through SetMouseInputInformation, and cleared on every Up. Callers should therefore
 * report Down, moves and Up in the order they happen.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DraneRia.Layout.Controls;
using DraneRia.Layout.ToolManagment;

namespace DraneRia.Layout
{
    public class ToolInputTranslator
    {
        /// <summary>
        /// Created on the first read of Instance; the constructor is public, so other instances can
        /// exist, each with its own click state.
        /// </summary>
        private static ToolInputTranslator instance;

        public static ToolInputTranslator Instance
        {
            get { return instance ?? (instance = new ToolInputTranslator()); }
        }

        public IInputCommandManager InputCommandManager = new InputCommandManager();

        /// <summary>
        /// Holds the right-button Down that has not been released yet; null when no right press is
        /// pending.
        /// </summary>
        private InputState _rightClickState;
        
        public ToolInputTranslator()
        {
        }


        /// <summary>
        /// Marks a pending right press as dragged so that its release is not treated as a click;
        /// does nothing when no right button is down.
        /// </summary>
        public void SetMouseMoved()
        {
            if(_rightClickState!=null)
            {
                _rightClickState.Moved = true;
            }
        }

        public void SetMouseInputInformation(TileItem tileItem, Point position, int clickCount, MouseButton mouseButton, ActiveMouseButtonState activeMouseButtonState)
        {
            
            var inputInformation = new InputInformation
            {
                ActiveModifiersKeys = Keyboard.Modifiers,
                MouseLocation = position,
                MouseClickCount = clickCount,
                TileItem = tileItem,
                ActiveMouseButton = mouseButton,
                ActiveMouseButtonState = activeMouseButtonState

            };

            if (inputInformation.MouseMove)
            {
                if (_rightClickState != null)
                {
                    _rightClickState.Moved = true;
                }
            }

            // A right click is reported only when Up arrives at exactly the Down location with no
            // move flagged in between: Down at (10,20) then Up at (10,20) sets RightSingleClick,
            // while Up at (11,20) does not.
            switch (activeMouseButtonState)
            {
                case ActiveMouseButtonState.Down:
                    if (inputInformation.ActiveMouseButton == MouseButton.Right)
                    {
                        _rightClickState = new InputState(inputInformation, false);
                    }
                    break;
                case ActiveMouseButtonState.Up:
                    if (inputInformation.ActiveMouseButton == MouseButton.Right)
                    {
                        if (_rightClickState != null)
                        {
                            if (_rightClickState.Moved == false && _rightClickState.InputInformation.MouseLocation == inputInformation.MouseLocation)
                            {
                                inputInformation.RightSingleClick = true;
                            }
                        }
                    }
                    // Cleared on the release of any button, so a left Up during a right press also
                    // discards the pending right click.
                    _rightClickState = null;
                    break;
                default:
                    break;
            }

            InputCommandManager.MapInputData(inputInformation);
        }

        public void SetKeyboardInputInformation(object sender, KeyEventArgs args)
        {
            InputInformation inputInformation = new InputInformation
            {
                ActiveModifiersKeys = Keyboard.Modifiers,
                KeyboardKey = args.Key
            };

            InputCommandManager.MapInputData(inputInformation);
        }

        public void SetMouseMoveInputInformation(TileItem tileItem, MouseEventArgs args)
        {
            InputInformation inputInformation = new InputInformation
            {
                MouseMove = true,
                ActiveModifiersKeys = Keyboard.Modifiers,
                MouseLocation = args.GetPosition(tileItem),
                TileItem = tileItem,
            };
            // When several buttons are held, middle takes priority over left and left over right;
            // with none pressed, ActiveMouseButton keeps its default value.
            if (args.MiddleButton == MouseButtonState.Pressed)
            {
                inputInformation.ActiveMouseButton = MouseButton.Middle;
            }
            else if (args.LeftButton == MouseButtonState.Pressed)
            {
                inputInformation.ActiveMouseButton = MouseButton.Left;
            }
            else if (args.RightButton == MouseButtonState.Pressed)
            {
                inputInformation.ActiveMouseButton = MouseButton.Right;
            }

            InputCommandManager.MapInputData(inputInformation);
        }
    }
}
