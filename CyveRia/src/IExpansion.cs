using System.Collections.Generic;

namespace CyveRia
{
    /// <summary>
    /// One part of a parsed grammar rule: a word, a reference to a rule, or a group of alternatives.
    /// </summary>
    public interface IExpansion
    {
        void UpdateRuleReferences(List<Rule> rules);

        /// <summary>
        /// All word sequences this part can stand for; null is the empty choice of an optional part.
        /// </summary>
        List<string> GetSequences();
    }
}
