/*
 * Plain data holder with a name, a description and three flags; it has no behaviour.
 */
using DraneRia.DataAccess;

namespace DraneRia.Forms
{
    public class FormulaInfo
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public bool IsInfo { get; set; }

        public bool IsSpan { get; set; }

        public bool Shift { get; set; }

    }
}
