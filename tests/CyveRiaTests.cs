/*
 * Tests for loading CyveRia macros and data sets from the dictation program's JSON, expanding
 * macro grammars into spoken phrases, playing a macro's actions and flagging bad grammars. Each
 * test builds its input from the GroupJson constant or from data sets made in place. The grammar
 * is expanded by feeding AddParametersToGrammar's text to GrammarParser. Actions are played into
 * an Editor that only logs its calls, and grammars are checked by the AsyncRecognizer, which
 * throws on a malformed grammar.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CyveRia;
using DesktopDictation.DataAccess.Model;
using Interop.AnyModalCaptureCLR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DraneRia.Tests
{
    public class CyveRiaTests
    {
        // A group as the dictation program saves it: one-key property objects, then the array of macros.
        private const string GroupJson = @"[[
            {""DisplayForm"": ""Reports""},
            {""SpokenForm"": ""report macros""},
            [
              [[ {""DisplayForm"": ""normal chest""},
                 {""Grammar"": ""<m> = normal chest <side>;""},
                 {""DataSets"": [ {""Name"": ""side"", ""Values"": [ {""Value"": ""left"", ""ExtraValue"": ""L""}, {""Value"": ""right""} ]} ]},
                 {""Applications"": [ [[ {""IsMobile"": false} ]] ]},
                 {""Action"": [ {""ClassFullName"": ""DesktopDictation.Macros.ActionSequence""}, [[
                     [ {""ClassFullName"": ""DesktopDictation.Macros.ActionInsertText""}, [ {""Text"": ""Normal chest.""} ] ],
                     [ {""ClassFullName"": ""DesktopDictation.Macros.ActionBuiltInCommand""}, [ {""CommandId"": ""SELECT_PREVIOUS_2_TOKENS""} ] ]
                 ]] ]}
              ]],
              [[ {""DisplayForm"": ""broken""}, {""Grammar"": ""<m> = (open report;""} ]]
            ]
        ]]";

        private static MacroGroup LoadGroup()
        {
            return MacroGroup.GetObjectFromPropList(JsonConvert.DeserializeObject<JArray>(GroupJson));
        }

        /// <summary>
        /// Records each text insert and word selection as a line in Log, so a test can compare the
        /// calls made against an expected list.
        /// </summary>
        private class Editor : ApplicationBase
        {
            public readonly List<string> Log = new List<string>();

            protected override Context DoInsertText2(string leftContext, string adjustedLeftContext, string originalText, string adjustedText, string rightContext, string adjustedRightContext, int leftWordCount, int rightWordCount)
            {
                Log.Add("insert " + adjustedText);
                // An empty Context is enough here, since the tests only read Log.
                return new Context();
            }

            protected override void DoSelectPreviousWord(int wordCount)
            {
                Log.Add("select previous " + wordCount);
            }
        }

        [Fact]
        public void LoadsGroupAndMacrosFromJson()
        {
            MacroGroup group = LoadGroup();

            Assert.Equal("Reports", group.DisplayForm);
            Assert.Equal("report macros", group.SpokenForm);
            Assert.Equal(new[] { "normal chest", "broken" }, group.Macros.Select(m => m.DisplayForm));
            Macro macro = group.Macros[0];
            Assert.Equal("<m> = normal chest <side>;", macro.Grammar);
            Assert.Equal(2, ((ActionSequence)macro.Action).Actions.Count);
            // The JSON stores this value under the key "ExtraValue", so the loader must carry it
            // into ExtraData.
            Assert.Equal("L", macro.DataSetsUsed.Single().Values[0].ExtraData);
            Assert.False(macro.AvailableOnMobile); // only a desktop application
        }

        [Fact]
        public void ExpandsGrammarWithDataSetToPhrases()
        {
            var side = new DataSet { Name = "side" };
            side.Values.Add(new DataSetValue { Value = "left" });
            side.Values.Add(new DataSetValue { Value = "right", ExtraData = "R" });

            // Each choice point doubles the phrases: 2 verbs × with or without "the" × 2 sides
            // gives 8. Alternatives come in the order written, and an optional word comes first
            // with it included, then without it.
            string grammar = MacroSerialization.AddParametersToGrammar("<m> = (show | hide) [the] <side> lung;", new List<DataSet> { side }).ToString();
            List<string> phrases = GrammarParser.Parse(grammar).GetSequences();

            Assert.Equal(new[]
            {
                "show the left lung", "show the right lung", "show left lung", "show right lung",
                "hide the left lung", "hide the right lung", "hide left lung", "hide right lung",
            }, phrases);
            // Two optional groups in a row, both left out, leave the words after them.
            Assert.Equal(new[] { "no acute finding", "no finding", "acute finding", "finding" },
                GrammarParser.Parse("<m> = [no] [acute] finding;").GetSequences());
        }

        [Theory]
        [InlineData("<m> = compare <side> with <side>;")]
        [InlineData("<a> = open <side>;\r\n<b> = close <side>;")]
        [InlineData("<a> = <side>;\r\n<b> = <side>;")]
        public void DataSetUsedTwiceIsDefinedOnceAndEachUseTaggedOnce(string macroGrammar)
        {
            var side = new DataSet { Name = "side" };
            side.Values.Add(new DataSetValue { Value = "left" });

            string grammar = MacroSerialization.AddParametersToGrammar(macroGrammar, new List<DataSet> { side }).ToString();

            // The data set's rule must be defined once, even when the grammar uses it twice.
            Assert.Single(Regex.Matches(grammar, @"<side> = \("));
            // Each use is followed by exactly one tag, and the [^{] rejects a use that carries a
            // second tag.
            Assert.Equal(2, Regex.Matches(grammar, @"<side>\{this\.side = \$side\.\$value;\}[^{]").Count);
        }

        [Fact]
        public void PlaysSequenceOfInsertTextAndBuiltInCommand()
        {
            Macro macro = LoadGroup().Macros[0];
            var editor = new Editor();
            // CyveRiaPlugin.Instance is shared static state. The finally block clears the editor
            // even when Play throws, so no later test sees it.
            CyveRiaPlugin.Instance.Application = editor;
            try
            {
                Assert.True(macro.Action.Play(editor, macro, macro.Variables));
            }
            finally
            {
                CyveRiaPlugin.Instance.Application = null;
            }
            // The command SELECT_PREVIOUS_2_TOKENS arrives as DoSelectPreviousWord(2), after the
            // text insert.
            Assert.Equal(new[] { "insert Normal chest.", "select previous 2" }, editor.Log);
        }

        [Fact]
        public void MacroWithBadGrammarIsRejectedWhenValidated()
        {
            MacroGroup group = LoadGroup();
            var side = new DataSet { Name = "side" };
            side.Values.Add(new DataSetValue { Value = "left" });

            MacroSerialization.AddDataSetsUsedToMacros(new List<DataSet> { side }, new List<MacroGroup> { group }, new AsyncRecognizer());

            Assert.False(group.Macros[0].HasGrammarError);
            // The macro gets the very data set instance passed in, not a copy of the one read from
            // the JSON.
            Assert.Same(side, group.Macros[0].DataSetsUsed.Single());
            Assert.True(group.Macros[1].HasGrammarError);
        }

        [Fact]
        public void NullAlternativeExpandsToNothingAndIsNoGrammarError()
        {
            // <NULL> is among the rule names the recognizer treats as defined, so referring to it
            // is not an undefined-rule error.
            var macro = new Macro { Grammar = "<m> = (<NULL> | please) close [the] <side>;" };
            var group = new MacroGroup();
            group.Macros.Add(macro);
            var side = new DataSet { Name = "side" };
            side.Values.Add(new DataSetValue { Value = "left" });

            MacroSerialization.AddDataSetsUsedToMacros(new List<DataSet> { side }, new List<MacroGroup> { group }, new AsyncRecognizer());
            List<string> phrases = GrammarParser.Parse(MacroSerialization.AddParametersToGrammar(macro.Grammar, macro.DataSetsUsed).ToString()).GetSequences();

            Assert.False(macro.HasGrammarError);
            // The <NULL> alternative adds no words and comes first, so the phrases without
            // "please" come before those with it.
            Assert.Equal(new[] { "close the left", "close left", "please close the left", "please close left" }, phrases);
        }
    }
}
