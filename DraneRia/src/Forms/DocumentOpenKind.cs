/*
 * Ways to open a document; New starts at 1, so the default value 0 matches no member.
 */
namespace DraneRia.Forms
{
    public enum DocumentOpenKind
    {
        New= 1,
        Edit,
        ShortcutEdit,
        AddendumNew
    }
}
