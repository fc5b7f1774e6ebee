/*
 * Relationship types between DICOM SR content items. RT_invalid is 0, RT_unknown is 1, and the
 * named relations follow in order.
 */
namespace DraneRia.Images
{
    public enum E_RelationshipType
    {
        RT_invalid = 0,
        RT_unknown,
        RT_isRoot,
        RT_contains,
        RT_hasObsContext,
        RT_hasAcqContext,
        RT_hasConceptMod,
        RT_hasProperties,
        RT_inferredFrom,
        RT_selectedFrom
    }
}
