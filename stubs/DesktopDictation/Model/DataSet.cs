// Stand-in for the dictation program's data model (DesktopDictation.DataAccess.Model): a named list of values that
// a macro grammar names as a parameter, as CyveRia reads and writes it.
using System.Collections.Generic;
using System.Linq;

namespace DesktopDictation.DataAccess.Model
{
    public class DataSet
    {
        public string Name { get; set; }
        public List<DataSetValue> Values { get; } = new List<DataSetValue>();

        /// <summary>The values as shown in a list: "Value (ExtraData)" joined by ", ".</summary>
        public string ValueDisplay { get; private set; }

        /// <summary>The raw JSON kept when the set could not be read, so saving writes it back unchanged.</summary>
        public Dictionary<string, object> FailingJson { get; set; }
        public bool DeserializationFailed => FailingJson != null;

        public void UpdateValueDisplay()
        {
            ValueDisplay = string.Join(", ", Values.Where(v => !v.DeserializationFailed)
                .Select(v => string.IsNullOrEmpty(v.ExtraData) ? v.Value : v.Value + " (" + v.ExtraData + ")"));
        }
    }

    public class DataSetValue
    {
        /// <summary>The spoken word.</summary>
        public string Value { get; set; }
        /// <summary>What the recognizer reports instead of Value, when set.</summary>
        public string ExtraData { get; set; }

        public Dictionary<string, object> FailingJson { get; set; }
        public bool DeserializationFailed => FailingJson != null;
    }
}
