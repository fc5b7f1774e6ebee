/*
 * Parses a grammar string of ';'-separated rules written as "name = expansion" into a tree, and
 * lists every phrase the first rule can produce. GrammarParser.Parse normalises whitespace and
 * rule names. ParseExpansion then recursively turns each rule body into alternatives made of
 * words, groups, optional groups and rule references. Next, UpdateRuleReferences links each
 * reference to its Rule by name. GetSequences walks the tree, taking the cross product of the
 * items within an alternative and the union of the alternatives, with null standing for an empty
 * choice. References must be linked before GetSequences is called.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyveRia
{
    public class Expansion : IExpansion
    {
        /// <summary>
        /// Each inner list is one alternative, split at '|', and its items follow one another in
        /// order; the outer list holds the alternatives.
        /// </summary>
        public List<List<IExpansion>> Expansions { get; set; }
        /// <summary>
        /// Set for bracketed groups; it adds the empty choice to the results.
        /// </summary>
        public bool Optional { get; set; }

        public Expansion()
        {
            Expansions = new List<List<IExpansion>>();
        }

        /// <summary>
        /// Passes the rule list down to every item so references can be resolved; words ignore it.
        /// </summary>
        public void UpdateRuleReferences(List<Rule> rules)
        {
            foreach (var expansionSet in Expansions)
            {
                foreach (var expansion in expansionSet)
                {
                    expansion.UpdateRuleReferences(rules);
                }
            }
        }

        /// <summary>
        /// Gets all possible sequences from the expansion
        /// </summary>
        /// <returns>A list of all sequences</returns>
        public List<string> GetSequences()
        {
            var allSequences = new List<string>();
            foreach (var expansionSet in Expansions)
            {
                // An empty alternative (<NULL>) is the empty sequence, which null marks as below.
                var sequences = expansionSet.Count > 0 ? expansionSet[0].GetSequences() : new List<string> { null };

                for (int i = 1; i < expansionSet.Count; i++)
                {
                    // Items are folded left to right; e.g. an item giving "a","b" followed by one
                    // giving "c" yields "a c","b c".
                    sequences = GetSequences(sequences, expansionSet[i].GetSequences());
                }

                // Results of all alternatives are appended in order, and duplicates are kept.
                allSequences.AddRange(sequences);
            }

            if (Optional)
            {
                // Null marks the group being left out; e.g. "[please]" yields "please" and null.
                allSequences.Add(null);
            }

            return allSequences;
        }

        /// <summary>
        /// Pairs every string of the first list with every string of the second, in the order of
        /// the first list; an empty list on either side gives an empty result.
        /// </summary>
        private List<string> GetSequences(List<string> sequences1, List<string> sequences2)
        {
            var newSequences = new List<string>();
            foreach (var sequence1 in sequences1)
            {
                foreach (var sequence2 in sequences2)
                {
                    // A pair where both sides are null stays null, so two empty choices in a row
                    // give the empty choice rather than an empty string.
                    if ((sequence1 != null) && (sequence2 != null))
                    {
                        newSequences.Add(sequence1 + " " + sequence2);
                    }
                    else if (sequence1 != null)
                    {
                        // A null on the right leaves the left string unchanged.
                        newSequences.Add(sequence1);
                    }
                    else
                    {
                        newSequences.Add(sequence2);
                    }
                }
            }

            return newSequences;
        }
    }

    /// <summary>
    /// The name keeps its angle brackets, e.g. "&lt;cmd&gt;", which is the form references are
    /// matched against.
    /// </summary>
    public class Rule
    {
        public string Name { get; set; }

        public Expansion Expansion { get; set; }

        public void UpdateRuleReferences(List<Rule> rules)
        {
            Expansion.UpdateRuleReferences(rules);
        }

        /// <summary>
        /// Retrieves all possible sequences for the rule
        /// </summary>
        /// <returns>List of strings representing the sequences</returns>
        public List<string> GetSequences()
        {
            return Expansion.GetSequences();
        }
    }

    public class Grammar
    {
        public List<Rule> Rules { get; set; }

        public void UpdateRuleReferences()
        {
            foreach (var rule in Rules)
            {
                rule.UpdateRuleReferences(Rules);
            }
        }

        public List<string> GetSequences()
        {
            // Only the first rule in Rules is expanded; First throws when there are no rules.
            return Rules.First().GetSequences();
        }
    }

    public class TokenExpansion : IExpansion
    {
        public string Word { get; set; }

        public void UpdateRuleReferences(List<Rule> rules)
        {
        }

        public List<string> GetSequences()
        {
            // A word may hold several space-separated words, because ParseExpansion collects all
            // text between delimiters into one token.
            return new List<string> { Word };
        }
    }

    public class RuleExpansion : IExpansion
    {
        public string ReferencedRuleName { get; set; }
        public Rule Rule { get; set; }

        public void UpdateRuleReferences(List<Rule> rules)
        {
            foreach (var rule in rules)
            {
                // Names are compared exactly. If no rule matches, Rule keeps its previous value,
                // and calling GetSequences while it is null throws.
                if (rule.Name == ReferencedRuleName)
                {
                    Rule = rule;
                    break;
                }
            }
        }

        public List<string> GetSequences()
        {
            // Expansion recurses through the referenced rule, so a rule must not reach itself
            // through references.
            return Rule.GetSequences();
        }
    }

    public class GrammarParser
    {
        public static Grammar Parse(string grammarStr)
        {
            // Replace newlines with spaces
            grammarStr = grammarStr.Replace("\n", " ");
            // Carriage returns and tabs become spaces too, so later steps only see spaces.
            grammarStr = grammarStr.Replace("\r", " ");
            grammarStr = grammarStr.Replace("\t", " ");

            // Remove object XML definition
            grammarStr = grammarStr.Substring(grammarStr.IndexOf('<')).Trim();
            // Strip predefined token surrounders
            grammarStr = Regex.Replace(grammarStr, @"({[^}]*})", string.Empty);

            var ruleDefinitions = new Dictionary<string, string>();
            // Each ';'-terminated piece is one rule; empty pieces, such as the one after the last
            // ';', are dropped.
            foreach (var ruleDefStr in grammarStr.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                var name = ruleDefStr.Substring(0, ruleDefStr.IndexOf('=')).Trim();
                // Spaces and brackets are normalised, so "< cmd >" and "cmd" both become "<cmd>".
                name = "<" + name.Replace("<", string.Empty).Replace(">", string.Empty).Trim() + ">";
                var expansion = ruleDefStr.Substring(ruleDefStr.IndexOf('=') + 1).Trim();

                var tokens = Regex.Matches(expansion, @"<[^>]*>").Cast<Match>().Select(m => m.Value).ToArray();
                foreach (var t in tokens)
                {
                    // References inside the body get the same normalisation so they match rule
                    // names, e.g. "< cmd >" becomes "<cmd>".
                    expansion = expansion.Replace(t, "<" + t.Replace("<", string.Empty).Replace(">", string.Empty).Trim() + ">");
                }

                // Runs of spaces are collapsed into one.
                while (expansion.Contains("  "))
                {
                    expansion = expansion.Replace("  ", " ");
                }

                // A later definition with the same name replaces an earlier one.
                ruleDefinitions[name] = expansion;
            }

            var grammar = ParseGrammar(ruleDefinitions);
            // Must run after every rule exists, since a reference may name a rule defined later.
            grammar.UpdateRuleReferences();
            return grammar;
        }

        private static Grammar ParseGrammar(Dictionary<string, string> ruleDefinitions)
        {
            var rules = new List<Rule>();
            foreach (var pair in ruleDefinitions)
            {
                rules.Add(ParseRule(pair));
            }

            return new Grammar { Rules = rules };
        }

        private static Rule ParseRule(KeyValuePair<string, string> ruleDefinition)
        {
            var rule = new Rule();
            rule.Name = ruleDefinition.Key;
            var expansion = ruleDefinition.Value;
            rule.Expansion = new Expansion();
            rule.Expansion.Expansions = ParseExpansion(ref expansion);
            return rule;
        }

        /// <summary>
        /// Consumes characters from expansion by ref, so a nested call for '(' or '[' returns just
        /// after its closing bracket and the caller continues from there.
        /// </summary>
        private static List<List<IExpansion>> ParseExpansion(ref string expansion)
        {
            var expansionSet = new List<List<IExpansion>>();
            var expansionList = new List<IExpansion>();
            var nextWord = string.Empty;

            while (expansion.Length > 0)
            {
                var c = expansion[0];
                expansion = expansion.Remove(0, 1);

                switch (c)
                {
                    case '(':
                    case '[':
                    case ')':
                    case ']':
                    case '<':
                    case '|':
                        // Each of these characters ends the current word; the collected text,
                        // trimmed, becomes one TokenExpansion, so "turn on" stays a single token.
                        if (!string.IsNullOrWhiteSpace(nextWord))
                        {
                            expansionList.Add(new TokenExpansion { Word = nextWord.Trim() });
                        }
                        nextWord = string.Empty;
                        break;
                }

                switch (c)
                {
                    case '(':
                        expansionList.Add(new Expansion { Expansions = ParseExpansion(ref expansion) });
                        break;
                    case '[':
                        expansionList.Add(new Expansion { Optional = true, Expansions = ParseExpansion(ref expansion) });
                        break;
                    case ')':
                    case ']':
                        // Either closing bracket ends the group. Its last alternative is added
                        // even when empty, so "(a|)" yields "a" and null.
                        expansionSet.Add(expansionList);
                        expansionList = new List<IExpansion>();

                        return expansionSet;
                    case '<':
                        var closingPos = expansion.IndexOf('>');
                        // The '<' was already removed and is put back; e.g. remaining "cmd> x"
                        // gives "<cmd>" and leaves " x".
                        var expandedRuleRef = "<" + expansion.Substring(0, closingPos + 1);
                        expansion = expansion.Remove(0, closingPos + 1);

                        // <NULL> adds nothing, so an alternative holding only it is empty and
                        // yields the empty choice.
                        if (expandedRuleRef != "<NULL>")
                        {
                            expansionList.Add(new RuleExpansion { ReferencedRuleName = expandedRuleRef });
                        }
                        
                        break;
                    case '|':
                        // '|' closes the current alternative even if it is empty.
                        expansionSet.Add(expansionList);
                        expansionList = new List<IExpansion>();
                        break;
                    default:
                        nextWord += c.ToString();
                        break;
                }
            }

            // Remove empty words
            if (!string.IsNullOrWhiteSpace(nextWord))
            {
                // Text after the last delimiter becomes the final word.
                expansionList.Add(new TokenExpansion { Word = nextWord.Trim() });
            }

            // Add extra or expansions contents
            if (expansionList.Count > 0)
            {
                // At top level an empty final alternative is dropped, unlike inside brackets; e.g.
                // "a |" gives only "a".
                expansionSet.Add(expansionList);
            }

            return expansionSet;
        }
    }
}
