/*
 * Holds a named group of macros with the window and application lists that decide where the group
 * is active, and rebuilds it from a JSON property list. GetObjectFromPropList walks the same
 * nested array shape as Macro.GetObjectFromPropList, reading single-key property objects into the
 * group and handing each nested macro array to Macro.GetObjectFromPropList. Unlike Macro, the
 * constructor creates every list, so a fresh group has empty, non-null lists and is always
 * enabled.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyveRia
{
    public class MacroGroup
    {
        private string _spokenForm = null;
        public string DisplayForm { get; set; }
        public string SpokenForm { get { if (string.IsNullOrEmpty(_spokenForm)) return DisplayForm; else return _spokenForm; } set { _spokenForm = value; } }

        public List<string> WindowNames { get; set; }
        public List<MacroApplication> Applications { get; set; }
        public List<MacroApplication> ApplicationsBlacklist { get; set; }
        public bool IsAlwaysEnabled
        {
            get
            {
                // We are always enabled if the Window Names, Apps, and Blacklist lists are empty/null.
                return
                    (WindowNames == null || !WindowNames.Any()) &&
                    (Applications == null || !Applications.Any()) &&
                    (ApplicationsBlacklist == null || !ApplicationsBlacklist.Any());
            }
        }

        public List<Macro> Macros { get; set; }

        public string InheritedFrom { get; set; }
        public bool IsInherited { get { return !string.IsNullOrEmpty(InheritedFrom); } }

        public MacroGroup()
        {
            WindowNames = new List<string>();
            Applications = new List<MacroApplication>();
            ApplicationsBlacklist = new List<MacroApplication>();
            Macros = new List<Macro>();
        }

        public override string ToString()
        {
            return DisplayForm;
        }

        /// <summary>
        /// Any exception while reading, including one from a malformed entry in the macro section,
        /// returns null for the whole group, while a single macro that fails to parse is added to
        /// Macros as null.
        /// </summary>
        public static MacroGroup GetObjectFromPropList(JArray props)
        {
            try
            {
                MacroGroup returnObject = new MacroGroup();

                foreach (var item in props)
                {
                    if (item is JArray)
                    {
                        foreach (var mitem in (item as JArray))
                        {
                            if (mitem is JObject)
                            {
                                var pitem = (mitem as JObject).ToObject<Dictionary<string, object>>();

                                object val;
                                // Only the first matching key in this chain is read from each
                                // object, and the two mobile keys are matched only to be ignored,
                                // since the group keeps no mobile availability of its own.
                                if (pitem.TryGetValue("DisplayForm", out val))
                                {
                                    returnObject.DisplayForm = (string)val;
                                }
                                else if (pitem.TryGetValue("SpokenForm", out val))
                                {
                                    returnObject.SpokenForm = (string)val;
                                }
                                else if (pitem.TryGetValue("AvailableOnMobileWasMigrated", out val))
                                {
                                    
                                }
                                else if (pitem.TryGetValue("AvailableOnMobile", out val))
                                {

                                }
                                else if (pitem.TryGetValue("ForegroundWindowName", out val))
                                {
                                    // A JSON null arrives as a null object, so the cast yields
                                    // null and nothing is added.
                                    if ((string)val != null)
                                    {
                                        returnObject.WindowNames.Add((string)val);
                                    }
                                }
                                else if (pitem.TryGetValue("AdditionalWindowNames", out val))
                                {
                                    // ForegroundWindowName and AdditionalWindowNames append, while
                                    // the WindowNames key below replaces the list, so order
                                    // matters. Example: ForegroundWindowName "Notes" then
                                    // WindowNames ["Mail"] leaves ["Mail"]; the reverse order
                                    // leaves ["Mail", "Notes"].
                                    if (val is JArray jArray && jArray.Count > 0)
                                    {
                                        returnObject.WindowNames.AddRange(jArray.Select(t => (string)t));
                                    }
                                }
                                else if (pitem.TryGetValue("WindowNames", out val))
                                {
                                    if (val is JArray jArray && jArray.Count > 0)
                                    {
                                        returnObject.WindowNames = jArray.Select(t => (string)t).ToList();
                                    }
                                }
                                else if (pitem.TryGetValue("Applications", out val))
                                {
                                    if (val is JArray jArray && jArray.Count > 0)
                                    {
                                        // Each application entry must be a JArray or Cast throws;
                                        // an empty array keeps the constructor's empty list.
                                        returnObject.Applications =
                                            jArray.Cast<JArray>().ToList().Select(MacroApplication.GetObjectFromJson).ToList();
                                    }
                                }
                                else if (pitem.TryGetValue("ApplicationsBlacklist", out val))
                                {
                                    if (val is JArray jArray && jArray.Count > 0)
                                    {
                                        returnObject.ApplicationsBlacklist =
                                            jArray.Cast<JArray>().ToList().Select(MacroApplication.GetObjectFromJson).ToList();
                                    }
                                }
                            }
                            else
                            {
                                // Entries that are not property objects form the macro section;
                                // each member must be a JArray holding one macro's property list,
                                // and anything else throws here and discards the group.
                                foreach (var t21 in mitem as JArray)
                                {
                                    var mitem2 = (JArray)t21;
                                    returnObject.Macros.Add(Macro.GetObjectFromPropList(mitem2));
                                }
                            }
                        }
                    }
                }

                return returnObject;
            }
            catch (Exception)
            {
                return null;
            }
        }

    }
}
