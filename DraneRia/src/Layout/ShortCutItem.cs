/*
 * Holds one binding of an operation to a keyboard key with modifiers and to a SpeechMike device
 * event, serialized with Json.NET with enums written by name. The display strings Name, Shortcut
 * and SpeechMike are derived on each read and left out of the JSON. The assign methods change the
 * binding and raise PropertyChanged for the matching display string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel;
using System.Windows.Input;
using DraneRia.Utils;

namespace DraneRia.Layout
{
    public class ShortCutItem : INotifyPropertyChanged
    {
        /// <summary>
        /// StringEnumConverter writes and reads enum names instead of numeric values.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ShortCutOperation Operation;
        [JsonConverter(typeof(StringEnumConverter))]
        public Key Key;
        [JsonConverter(typeof(StringEnumConverter))]
        public ModifierKeys Modifiers;
        [JsonConverter(typeof(StringEnumConverter))]
        public PIA.SpMikeCtrl.spmControlDeviceEvent SMEvent;

        /// <summary>
        /// When no event is given, smEvent takes the enum's default value.
        /// </summary>
        public ShortCutItem(ShortCutOperation operation, Key key, ModifierKeys modifiers = ModifierKeys.None, PIA.SpMikeCtrl.spmControlDeviceEvent smEvent = default(PIA.SpMikeCtrl.spmControlDeviceEvent))
        {
            Operation = operation;
            Key = key;
            Modifiers = modifiers;
            SMEvent = smEvent;
        }

        [JsonIgnore]
        public string Name
        {
            get { return InternalUtils.GetDescription(Operation); }
        }

        [JsonIgnore]
        public string Shortcut
        {
            get { return ShortCutConfig.GetShortCutStr(Key, Modifiers); }
        }

        [JsonIgnore]
        public string SpeechMike
        {
            get { return ShortCutConfig.GetSMEventStr(SMEvent); }
        }

        public void AssignShortcut(Key key, ModifierKeys modifiers = ModifierKeys.None)
        {
            Key = key;
            // Clearing the key also clears the modifiers, so a binding with modifiers but no key
            // is never stored.
            Modifiers = key != Key.None ? modifiers : ModifierKeys.None;
            // Raises the change for the derived Shortcut string, not for Key, because only
            // Shortcut is read for display.
            OnPropertyChanged("Shortcut");
        }

        public void AssignSMEvent(PIA.SpMikeCtrl.spmControlDeviceEvent smEvent)
        {
            SMEvent = smEvent;
            // Raises the change for the derived SpeechMike string.
            OnPropertyChanged("SpeechMike");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the handler to a local first keeps an unsubscribe between the null check and
            // the call from causing a null dereference.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
