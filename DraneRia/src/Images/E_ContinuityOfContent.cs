/*
 * Continuity of content for a DICOM SR container, where 0 means invalid or unset.
 */
namespace DraneRia.Images
{
    public enum E_ContinuityOfContent
    {
        COC_invalid = 0,
        COC_Separate = 1,
        COC_Continuous = 2
    }
}
