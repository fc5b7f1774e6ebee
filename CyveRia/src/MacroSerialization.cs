/*
 * Expands macro grammars that reference data sets into full JSGF text, checks them with a
 * recognizer, and converts data sets and actions between JSON and model objects.
 * AddDataSetsUsedToMacros finds the data sets each grammar references. It then expands the grammar
 * with AddParametersToGrammar and validates it, setting HasGrammarError on a missing set or a
 * failed check. DeserializeDataSet and DeserializeItems read sets nested in macro JSON,
 * SerializeDataSet and SerializeValues write them with the same keys, and CreateInstance picks an
 * action type from a ClassFullName entry.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DesktopDictation.DataAccess.Model;
using Interop.AnyModalCaptureCLR;

namespace CyveRia
{

    public class MacroSerialization
    {

        /// <summary>
        /// Rule bodies are found line by line, since '.' does not match a newline, and each runs
        /// from the first '=' to the last ';' on its line. Example: with a set color holding red
        /// and green (extra data g), '= pick &lt;color&gt;;' becomes '= pick
        /// &lt;color&gt;{this.color = $color.$value;};' and '&lt;color&gt; = (red{this.$value
        /// ='red'} | green{this.$value ='g'});' is appended after the grammar.
        /// </summary>
        public static StringBuilder AddParametersToGrammar(string macroGrammar, List<DataSet> dataSets)
        {
            StringBuilder sb = new StringBuilder(macroGrammar);
            var addedSetRules = new HashSet<string>();
            var setRules = new StringBuilder();
            foreach (Match match in Regex.Matches(macroGrammar, "=.*;(\\r\\n)?"))
            {
                string equalsRule = match.Value.Substring(match.Value.IndexOf('='), match.Value.LastIndexOf(';') - match.Value.IndexOf('=') + 1); // '=' and ';' only
                var equalsStringBuilder = new StringBuilder(equalsRule);
                var taggedReferences = new HashSet<string>();
                foreach (Match regex in Regex.Matches(equalsRule, "<.*?>"))
                {
                    // A reference repeated within one body is tagged once, because the Replace
                    // below already covers every occurrence in that body.
                    if (!taggedReferences.Add(regex.Value))
                        continue;
                    var addedRule = new StringBuilder();
                    // Every reference gets a tag, including references to rules the grammar
                    // defines itself; only a name matching a data set, ignoring case, also gets a
                    // rule.
                    equalsStringBuilder = equalsStringBuilder.Replace(regex.Value, regex.Value + "{this." + regex.Value.Trim('<', '>') + " = $" + regex.Value.Trim('<', '>') + ".$value;}");
                    var set = dataSets?.FirstOrDefault(t => string.Equals(t.Name, regex.Value.Trim('<', '>'), StringComparison.CurrentCultureIgnoreCase));
                    if (set != null && addedSetRules.Add(regex.Value))
                    {
                        List<string> values = new List<string>();
                        foreach (var val in set.Values)
                        {
                            var valSB = new StringBuilder();
                            valSB.Append(val.Value);
                            valSB.Append("{this.$value ='");
                            // The tag value is ExtraData when present, otherwise the spoken value
                            // itself.
                            valSB.Append(!string.IsNullOrEmpty(val.ExtraData) ? val.ExtraData : val.Value);
                            valSB.Append("'}");
                            values.Add(valSB.ToString());
                        }
                        addedRule.Append(Environment.NewLine);
                        addedRule.Append(regex.Value);
                        addedRule.Append(" = (");
                        addedRule.Append(string.Join(" | ", values));
                        addedRule.Append(");");
                        addedRule.Append(Environment.NewLine);
                        setRules.Append(addedRule);
                    }
                }
                // Replace swaps every occurrence of this body text, so identical rule bodies are
                // tagged together; each data set rule is added once, after the grammar.
                sb = sb.Replace(equalsRule, equalsStringBuilder.ToString());
            }
            return sb.Append(setRules);
        }

        /// <summary>
        /// The counter rises for every macro, skipped ones included, so each validated grammar gets
        /// its own name, such as DD.parameterizedMacros3 for the third macro.
        /// </summary>
        public static void AddDataSetsUsedToMacros(List<DataSet> datasets, List<MacroGroup> macroGroups, IAsyncRecognizer recognizer)
        {
            int i = 0;
            foreach (MacroGroup group in macroGroups)
            {
                foreach (var macro in group.Macros)
                {
                    i++;
                    if (string.IsNullOrEmpty(macro.Grammar))
                        continue;
                    // With no data sets supplied, HasGrammarError and DataSetsUsed keep their
                    // earlier values and the grammar is validated as it stands.
                    if (datasets != null && datasets.Any())
                    {
                        macro.HasGrammarError = false;
                        macro.DataSetsUsed = new List<DataSet>();
                        // Names that the grammar defines itself as rules, and the JSGF special rules,
                        // are not looked up as data sets.
                        var definedDataSetNames = Regex.Matches(macro.Grammar, "<.*>(\\s)?=").Cast<Match>()
                            .Select(t => t.Value.Trim('=').Trim(' ').Trim('<', '>')).Concat(new[] { "NULL", "VOID" }).ToArray();
                        foreach (Match rule in Regex.Matches(macro.Grammar, "=.*;(\\r\\n)?"))
                        {
                            foreach (Match variable in Regex.Matches(rule.Value.Substring(rule.Value.IndexOf('='), rule.Value.LastIndexOf(';') - rule.Value.IndexOf('=') + 1), "<.*?>"))
                            {
                                var name = variable.Value.Trim('<', '>');
                                if (!definedDataSetNames.Contains(name))
                                {
                                    var dataset = datasets.FirstOrDefault(t => string.Equals(t.Name, name,
                                        StringComparison.CurrentCultureIgnoreCase));
                                    // A name neither defined in the grammar nor found as a data
                                    // set sets HasGrammarError; a set referenced twice is added
                                    // twice, and AddParametersToGrammar still writes its rule
                                    // once.
                                    if (dataset != null)
                                        macro.DataSetsUsed.Add(dataset);
                                    else
                                        macro.HasGrammarError = true;
                                }
                            }
                        }
                    }
                    try
                    {
                        // Only a thrown exception counts as failure here, and a successful check
                        // does not clear an error set above.
                        recognizer.validateGrammar("#JSGF V1.0 ASCII en;grammar DD.parameterizedMacros" + i + ";\n" + AddParametersToGrammar(macro.Grammar, macro.DataSetsUsed)?.ToString());
                    }
                    catch (Exception)
                    {
                        macro.HasGrammarError = true;
                    }
                    
                }
            }
        }

        /// <summary>
        /// A missing Value or ExtraValue key throws from the indexer, and the raw dictionary is
        /// kept in FailingJson, which SerializeValues writes back when DeserializationFailed is
        /// set. Non-object items are skipped and non-string values become null.
        /// </summary>
        public static List<DataSetValue> DeserializeItems(JArray items)
        {
            List<DataSetValue> derializedItems = new List<DataSetValue>();
            foreach (var item in items)
            {
                if (item is JObject)
                {
                    Dictionary<string, object> props = (item as JObject).ToObject<Dictionary<string, object>>();
                    DataSetValue dataSetValue = new DataSetValue();
                    try
                    {
                        dataSetValue.Value = props["Value"] as string;
                        dataSetValue.ExtraData = props["ExtraValue"] as string;
                    }
                    catch
                    {
                        dataSetValue.FailingJson = props;
                    }
                    derializedItems.Add(dataSetValue);
                }
            }
            return derializedItems;
        }

        /// <summary>
        /// Returns null for null input, a missing Name or Values key, or a Values entry that is not
        /// an array; UpdateValueDisplay runs once after all values are added.
        /// </summary>
        public static DataSet DeserializeDataSet(JObject data)
        {
            if (data != null)
            {
                Dictionary<string, object> props = (data as JObject).ToObject<Dictionary<string, object>>();
                try
                {
                    DataSet dataSet = new DataSet() { Name = props["Name"] as string };
                    dataSet.Values.AddRange(DeserializeItems(props["Values"] as JArray));
                    dataSet.UpdateValueDisplay();
                    return dataSet;
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the keys DeserializeItems reads, so a value written here reads back with the same
        /// Value and ExtraData.
        /// </summary>
        public static List<Dictionary<string, object>> SerializeValues(List<DataSetValue> values)
        {
            var serializedDataSetValues = new List<Dictionary<string, object>>();
            foreach (var val in values)
            {
                if (val.DeserializationFailed)
                {
                    serializedDataSetValues.Add(val.FailingJson);
                }
                else
                {
                    serializedDataSetValues.Add(new Dictionary<string, object>()
                    {
                        { "Value", val.Value },
                        { "ExtraValue", val.ExtraData}
                    });
                }
            }
            return serializedDataSetValues;
        }

        /// <summary>
        /// A data set flagged DeserializationFailed is written back as its stored FailingJson
        /// rather than rebuilt from its fields.
        /// </summary>
        public static Dictionary<string, object> SerializeDataSet(DataSet dataset)
        {
            if (dataset.DeserializationFailed)
            {
                return dataset.FailingJson;
            }
            return new Dictionary<string, object>() {
            { "Name", dataset.Name },
            { "Values", SerializeValues(dataset.Values.ToList()) }
            };
        }

        /// <summary>
        /// Only the first object with a ClassFullName key is used, and a missing or unrecognised
        /// name returns null. The whole array, ClassFullName entry included, is passed to the new
        /// action's GetObjectFromJson.
        /// </summary>
        public static IMacroAction CreateInstance(JArray props)
        {
            string className = null;
            foreach (var item in props)
            {
                if (item is JObject)
                {
                    Dictionary<string, object> pitem = (item as JObject).ToObject<Dictionary<string, object>>();
                    object val;
                    if (pitem.TryGetValue("ClassFullName", out val))
                    {
                        className = val.ToString();
                        break;
                    }
                }
            }

            IMacroAction newObj = null;
            switch (className)
            {
                case "DesktopDictation.Macros.ActionBuiltInCommand":
                    newObj = new ActionBuiltInCommand();
                    break;
                case "DesktopDictation.Macros.ActionInsertText":
                    newObj = new ActionInsertText();
                    break;
                case "DesktopDictation.Macros.ActionPressKeys":
                    newObj = new ActionPressKeys();
                    break;
                case "DesktopDictation.Macros.ActionSequence":
                    newObj = new ActionSequence();
                    break;
                case "DesktopDictation.Macros.ActionText":
                    newObj = new ActionText();
                    break;
            }

            if (newObj != null)
                newObj.GetObjectFromJson(props);

            return newObj;
        }
    }
}
