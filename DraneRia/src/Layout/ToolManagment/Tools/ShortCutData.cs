/*
 * Serializable shortcut records. Each KeyGestureAndRepeat holds a tool name, a key, modifier keys
 * and a repeat flag as public fields, and ShortCutData is a list of them. The constructor
 * overloads set different subsets of the fields. Fields they leave out keep their defaults, so
 * modifiers is ModifierKeys.None and isRepeatKey is false.
 */
using System;
using System.Windows.Input;
using System.Collections.Generic;
using System.Xml.Serialization;
using NLog;
using ShortCutConfig;



namespace DraneRia.Layout.ToolManagment.Tools
{
    [Serializable]
    public class KeyGestureAndRepeat
    {
        public ShortCutConfig.ShortCutToolNames name;
        public Key key;
        public bool isRepeatKey;
        public ModifierKeys modifiers;

        /// <summary>
        /// A public parameterless constructor lets serializers such as XmlSerializer create an
        /// instance before filling its public fields.
        /// </summary>
        public KeyGestureAndRepeat() { }
        public KeyGestureAndRepeat(ShortCutConfig.ShortCutToolNames name ,Key key)
        {
            this.key = key;
            this.name = name;
        }
        public KeyGestureAndRepeat(ShortCutConfig.ShortCutToolNames name, Key key, ModifierKeys modifiers)
        {
            this.key = key;
            this.modifiers = modifiers;
            this.name = name;
        }
        public KeyGestureAndRepeat(ShortCutConfig.ShortCutToolNames name, Key key, bool isRepeatKey)
        {
            this.key = key;
            this.isRepeatKey = isRepeatKey;
            this.name = name;
        }
        public KeyGestureAndRepeat(ShortCutConfig.ShortCutToolNames name, Key key, ModifierKeys modifiers, bool isRepeatKey)
        {
            this.key = key;
            this.modifiers = modifiers;
            this.isRepeatKey = isRepeatKey;
            this.name = name;
        }


    }

    /// <summary>
    /// Adds nothing to List; it gives the collection of shortcuts a named serializable type.
    /// </summary>
    [Serializable]
    public class ShortCutData : List<KeyGestureAndRepeat>
    {

    }


}
