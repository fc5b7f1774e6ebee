/*
 * Holds one voice macro and rebuilds it from a JSON property list: its display and spoken forms,
 * grammar, action, the window and application lists that decide where it is active, data sets and
 * variables. GetObjectFromJson parses text into a JArray and hands it to GetObjectFromPropList.
 * That method fills a new Macro one property object at a time and passes nested parts to
 * MacroSerialization (action, data sets) and MacroApplication (application entries).
 * IsAlwaysEnabled and AvailableOnMobile are worked out from the three lists on each read rather
 * than stored.
 */
using DesktopDictation.DataAccess.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyveRia
{
    public class Macro
    {
        private string _spokenForm = null;
        private bool _doNotRequirePauses = false;
        public string DisplayForm { get; set; }
        /// <summary>
        /// Reading falls back to DisplayForm while the stored value is null or empty, so assigning
        /// an empty string makes the macro answer to its display form again.
        /// </summary>
        public string SpokenForm { get { if (string.IsNullOrEmpty(_spokenForm)) return DisplayForm; else return _spokenForm; } set { _spokenForm = value; } }
        public bool DoNotRequirePauses { get { return _doNotRequirePauses; } set { _doNotRequirePauses = value; } }
        public string Description { get; set; }

        public bool HasGrammarError { get; set; }

        /// <summary>
        /// Left null by the constructor, and by parsing when the JSON list is empty, unlike the two
        /// application lists, so every reader must allow for null as IsAlwaysEnabled does.
        /// </summary>
        public List<string> WindowNames { get; set; }
        public List<MacroApplication> Applications { get; set; }
        public List<MacroApplication> ApplicationsBlacklist { get; set; }
        public bool IsHidden { get; set; }

        /// <summary>
        /// A new Macro is always enabled, because WindowNames starts null and the two application
        /// lists start empty.
        /// </summary>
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

        /// <summary>
        /// Mobile availability is worked out from the lists, never stored. A blacklist with no
        /// mobile entries allows mobile; an empty blacklist allows nothing by itself, so
        /// Applications = [desktop app] with an empty blacklist gives false.
        /// </summary>
        public bool AvailableOnMobile
        {
            get
            {
                if (IsAlwaysEnabled)
                    return true;

                // Example: a blacklist holding only desktop apps finds no mobile entry in All, so
                // mobile stays available whatever Applications holds.
                if (ApplicationsBlacklist != null && ApplicationsBlacklist.Any() && ApplicationsBlacklist.All(t => !(t.IsMobile)))
                    return true;

                // Example: Applications holds one mobile app and the blacklist is empty; the check
                // above fails on the empty blacklist and this one returns true.
                if (Applications != null && Applications.Any(t => t.IsMobile))
                    return true;

                return false;
            }
        }

        public bool AvailableOnMobileWasMigrated { get; set; } 
        /// <summary>
        /// Receives the stored AvailableOnMobile value during parsing, since the computed
        /// AvailableOnMobile property has no setter; nothing in this class reads it back.
        /// </summary>
        public bool TemporayDesiralizationForAvailableOnMobile { get; set; } 

        /// <summary>
        /// Starts true in the constructor and is read from the JSON key AvailableWithGroup, not
        /// from a key of its own name.
        /// </summary>
        public bool AvailabilityFromGroup { get; set; }
        
        public string Grammar { get; set; }

        public IMacroAction Action { get; set; }

        public string InheritedFrom { get; set; }
        public bool IsInherited { get { return !string.IsNullOrEmpty(InheritedFrom); } }

        /// <summary>
        /// MacroSerialization.AddDataSetsUsedToMacros assigns a fresh list here when data sets are
        /// supplied, so a reference held to the old list no longer sees the macro's sets.
        /// </summary>
        public List<DataSet> DataSetsUsed = new List<DataSet>();
        public Dictionary<string, string> Variables = new Dictionary<string, string>();

        public Macro()
        {
            AvailabilityFromGroup = true;
            Applications = new List<MacroApplication>();
            ApplicationsBlacklist = new List<MacroApplication>();
        }

        public Dictionary<string, object> GetJsonPropsFromObject()
        {
            return null;
        }

        /// <summary>
        /// Malformed JSON throws from this parse call, which sits outside the catch in
        /// GetObjectFromPropList; only errors while reading the array's contents turn into a null
        /// result.
        /// </summary>
        public static Macro GetObjectFromJson(string json)
        {
            JArray props = JsonConvert.DeserializeObject<JArray>(json);
            return GetObjectFromPropList(props);
        }

        /// <summary>
        /// Expects an outer array whose array members hold single-key property objects, such as
        /// [[{"DisplayForm":"open file"},{"Grammar":"..."}]]; top-level members that are not
        /// arrays, and non-object entries inside them, are skipped. Any exception while reading,
        /// such as a bad cast, discards the whole macro and returns null.
        /// </summary>
        public static Macro GetObjectFromPropList(JArray props)
        {
            try
            {
                Macro returnObject = new Macro();

                foreach (var item in props)
                {
                    if (item is JArray)
                    {
                        foreach (var mitem in (item as JArray))
                        {
                            if (mitem is JObject)
                            {
                                // ToObject leaves JSON strings and booleans as CLR strings and
                                // bools but nested arrays and objects as JArray and JObject, which
                                // is why some branches below cast directly and others treat the
                                // value as a JSON token.
                                var pitem = (mitem as JObject).ToObject<Dictionary<string, object>>();

                                object returnValue;
                                // The else-if chain reads at most one key per object, in this
                                // order, so an object carrying both DisplayForm and SpokenForm
                                // sets only DisplayForm.
                                if (pitem.TryGetValue("DisplayForm", out returnValue))
                                {
                                    returnObject.DisplayForm = (string)returnValue;
                                }
                                else if (pitem.TryGetValue("SpokenForm", out returnValue))
                                {
                                    returnObject.SpokenForm = (string)returnValue;
                                }
                                else if (pitem.TryGetValue("Description", out returnValue))
                                {
                                    returnObject.Description = (string)returnValue;
                                }
                                else if (pitem.TryGetValue("Grammar", out returnValue))
                                {
                                    returnObject.Grammar = (string)returnValue;
                                }
                                else if (pitem.TryGetValue("Action", out returnValue))
                                {
                                    // A non-array Action value becomes null here and makes
                                    // CreateInstance throw, which the outer catch turns into a
                                    // null macro; an unrecognised action class leaves Action null.
                                    JArray jProps = returnValue as JArray;
                                    returnObject.Action = MacroSerialization.CreateInstance(jProps);
                                }
                                else if (pitem.TryGetValue("DoNotRequirePauses", out returnValue))
                                {
                                    returnObject.DoNotRequirePauses = (bool)returnValue;
                                }
                                else if (pitem.TryGetValue("DataSets", out returnValue))
                                {
                                    // Each entry goes through DeserializeDataSet, and a null it
                                    // returns for an unreadable set is added to the list as it
                                    // stands.
                                    foreach (var returnValu2 in returnValue as JArray)
                                    {
                                        returnObject.DataSetsUsed.Add(MacroSerialization.DeserializeDataSet(returnValu2 as JObject));
                                    }
                                }
                                else if (pitem.TryGetValue("WindowNames", out returnValue))
                                {
                                    // An empty array leaves WindowNames null rather than an empty
                                    // list.
                                    if (returnValue is JArray jArray && jArray.Count > 0)
                                    {
                                        returnObject.WindowNames = jArray.Select(t => (string)t).ToList();
                                    }
                                }
                                else if (pitem.TryGetValue("Applications", out returnValue))
                                {
                                    if (returnValue is JArray jArray && jArray.Count > 0)
                                    {
                                        // Each application entry must itself be a JArray, since
                                        // Cast throws on anything else and the whole macro comes
                                        // back null; an empty array keeps the constructor's empty
                                        // list.
                                        returnObject.Applications =
                                            jArray.Cast<JArray>().ToList().Select(MacroApplication.GetObjectFromJson).ToList();
                                    }
                                }
                                else if (pitem.TryGetValue("ApplicationsBlacklist", out returnValue))
                                {
                                    if (returnValue is JArray jArray && jArray.Count > 0)
                                    {
                                        returnObject.ApplicationsBlacklist =
                                            jArray.Cast<JArray>().ToList().Select(MacroApplication.GetObjectFromJson).ToList();
                                    }
                                }
                                else if (pitem.TryGetValue("AvailableWithGroup", out returnValue))
                                {
                                    returnObject.AvailabilityFromGroup = (bool)returnValue;
                                }
                                else if (pitem.TryGetValue("IsHidden", out returnValue))
                                {
                                    returnObject.IsHidden = (bool)returnValue;
                                }
                                else if (pitem.TryGetValue("AvailableOnMobile", out returnValue))
                                {
                                    returnObject.TemporayDesiralizationForAvailableOnMobile = (bool)returnValue;
                                }
                                else if (pitem.TryGetValue("AvailableOnMobileWasMigrated", out returnValue))
                                {
                                    returnObject.AvailableOnMobileWasMigrated = (bool)returnValue;
                                }
                                else if (pitem.TryGetValue("Variables", out returnValue))
                                {
                                    var keyvalues = (returnValue as JObject).ToObject<Dictionary<string, object>>();
                                    foreach (var kv in keyvalues)
                                    {
                                        // Non-string values become null through the as cast, and a
                                        // key already added by an earlier Variables object makes
                                        // Add throw, which discards the macro.
                                        returnObject.Variables.Add(kv.Key, kv.Value as string);
                                    }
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

        public override string ToString()
        {
            return DisplayForm;
        }
    }
}
