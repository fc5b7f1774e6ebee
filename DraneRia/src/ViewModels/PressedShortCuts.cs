/*
 * Holds a key and its modifier keys as a serializable pair. The parameterless constructor starts
 * both at None, and the other constructor takes them as given.
 */
using System;
using System.Windows.Input;

namespace DraneRia.ViewModels
{
    [Serializable]
    public class PressedShortCuts 
    {
        public PressedShortCuts()
        {
            Key = Key.None;
            Modifiers = ModifierKeys.None;
        }
        public PressedShortCuts(Key key, ModifierKeys modifiers)
        {
            Key = key;
            Modifiers = modifiers;
        }
        public Key Key { get; set; }
        public ModifierKeys Modifiers { get; set; }
    }
}
