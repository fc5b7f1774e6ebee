/*
 * Review score grades whose descriptions give the short codes shown as text, so MinorB reads "2B";
 * Unassigned has no description and reads as its name.
 */
using System.ComponentModel;

namespace DraneRia.DataAccess
{
    public enum PeerScoreEnum
    {
        Unassigned = 0,
        [Description("1")]
        Agree = 10,
        [Description("2A")]
        MinorA = 20,
        [Description("2B")]
        MinorB = 21,
        [Description("3A")]
        ModerateA = 30,
        [Description("3B")]
        ModerateB = 31,
        [Description("4A")]
        MajorA = 40,
        [Description("4B")]
        MajorB = 41,
    }
}
