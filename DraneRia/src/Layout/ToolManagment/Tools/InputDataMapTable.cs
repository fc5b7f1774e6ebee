/*
 * Holds a list of input combinations, each pairing a mouse and keyboard state with the command
 * type to use for it, and fills it with a fixed set of defaults whenever a table is built. One
 * shared table is created lazily through Instance on first access, though the public constructor
 * can still build independent tables. Each entry's InputInformation describes modifiers, mouse
 * button and its state, movement, click count and key, while CommandType names the command class.
 * A configuration file path is also derived from the APPDATA environment variable.
 */
namespace DraneRia.Layout.ToolManagment.Tools
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows.Input;
    using DraneRia.Layout.ToolManagment.Commands;

    /// <summary>
    /// Defines an InputCombinations-table for a IInputHandler.
    /// </summary>
    public class InputDataMapTable
    {
        #region Fields
        /// <summary>
        /// Backing field for Instance; it stays null until Instance is first read.
        /// </summary>
        private static InputDataMapTable instance;

        /// <summary>
        /// All known input combinations with their command types
        /// </summary>
        public List<InputCombination> Combinations;
        #endregion // Fields

        #region Properties
        /// <summary>
        /// Single such table in our program
        /// </summary>
        public static InputDataMapTable Instance
        {
            get
            {
                // The null-coalescing assignment constructs the table on the first access and
                // returns that same object on every later access.
                return instance ?? (instance = new InputDataMapTable());
            }
        }

        private static string ConfigFileName
        {
            get
            {
                const string filenameIfNoAppdata = "BlinkViewerMapping.cfg";
                var dir = Environment.GetEnvironmentVariable("APPDATA");
                // When APPDATA is unset, the bare file name is returned, so it resolves against
                // the process's current working directory; otherwise the file sits directly inside
                // the APPDATA folder.
                return null != dir ? Path.Combine(dir, filenameIfNoAppdata) : filenameIfNoAppdata;
            }
        }
        #endregion // Properties

        #region Constructor
        /// <summary>
        /// Creates a InputDataMapTable
        /// </summary>
        public InputDataMapTable()
        {
            // The list has to exist before LoadDefaultMapping runs, because that method adds
            // straight into it.
            this.Combinations = new List<InputCombination>();

            this.LoadDefaultMapping();
        }

        /// <summary>
        /// Appends nine default entries in a fixed order: down and up for the right, middle and
        /// left buttons, then Escape, mouse movement and a left double click.
        /// </summary>
        private void LoadDefaultMapping()
        {
            this.Combinations.Add(new InputCombination
            {
                InputInformation = new InputInformation
                {
                    ActiveModifiersKeys = ModifierKeys.None,
                    ActiveMouseButton = MouseButton.Right,
                    ActiveMouseButtonState = ActiveMouseButtonState.Down,
                    MouseMove = false,
                    KeyboardKey = Key.None
                },
                CommandType = typeof(RightMouseDownCommand)
            });
            this.Combinations.Add(new InputCombination
            {
                InputInformation = new InputInformation
                {
                    ActiveModifiersKeys = ModifierKeys.None,
                    ActiveMouseButton = MouseButton.Middle,
                    ActiveMouseButtonState = ActiveMouseButtonState.Down,
                    MouseMove = false,
                    KeyboardKey = Key.None
                },
                CommandType = typeof(MiddleMouseDownCommand)
            });

            // Releasing the right button maps to the context menu command, whereas the middle and
            // left releases map to their own up commands.
            this.Combinations.Add(new InputCombination
            {
                InputInformation = new InputInformation
                {
                    ActiveModifiersKeys = ModifierKeys.None,
                    ActiveMouseButton = MouseButton.Right,
                    ActiveMouseButtonState = ActiveMouseButtonState.Up,
                    MouseMove = false,
                    KeyboardKey = Key.None
                },
                CommandType = typeof(ShowContextMenuCommand)
            });
            this.Combinations.Add(new InputCombination
            {
                InputInformation = new InputInformation
                {
                    ActiveModifiersKeys = ModifierKeys.None,
                    ActiveMouseButton = MouseButton.Middle,
                    ActiveMouseButtonState = ActiveMouseButtonState.Up,
                    MouseMove = false,
                    KeyboardKey = Key.None
                },
                CommandType = typeof(MiddleMouseUpCommand)
            });

            this.Combinations.Add(new InputCombination
            {
                InputInformation = new InputInformation
                {
                    ActiveModifiersKeys = ModifierKeys.None,
                    ActiveMouseButton = MouseButton.Left,
                    ActiveMouseButtonState = ActiveMouseButtonState.Down,
                    MouseMove = false,
                    KeyboardKey = Key.None
                },
                CommandType = typeof(LeftMouseDownCommand)
            });

            this.Combinations.Add(new InputCombination
            {
                InputInformation = new InputInformation
                {
                    ActiveModifiersKeys = ModifierKeys.None,
                    ActiveMouseButton = MouseButton.Left,
                    ActiveMouseButtonState = ActiveMouseButtonState.Up,
                    MouseMove = false,
                    KeyboardKey = Key.None
                },
                CommandType = typeof(LeftMouseUpCommand)
            });

            // Only the key is set here; every other InputInformation property keeps whatever value
            // a newly created InputInformation has.
            this.Combinations.Add(new InputCombination
            {
                InputInformation = new InputInformation
                {
                    KeyboardKey = Key.Escape
                },
                CommandType = typeof(CancelActiveToolActionCommand)
            });

            // Only the movement flag is set, so this entry names no button, modifier or key.
            this.Combinations.Add(new InputCombination
            {
                InputInformation = new InputInformation
                {
                    MouseMove = true
                },
                CommandType = typeof(MouseMoveCommand)
            });

            // Matches the left-down entry except for MouseClickCount = 2, making this the only
            // default that sets a click count and so the only one that singles out a double click.
            this.Combinations.Add(new InputCombination
            {
                InputInformation = new InputInformation
                {
                    ActiveModifiersKeys = ModifierKeys.None,
                    ActiveMouseButton = MouseButton.Left,
                    ActiveMouseButtonState = ActiveMouseButtonState.Down,                    
                    MouseMove = false,
                    MouseClickCount = 2,
                    KeyboardKey = Key.None
                },
                CommandType = typeof(FullScreenTileCommand)
            });
        }
        #endregion // Constructor
    }
}
