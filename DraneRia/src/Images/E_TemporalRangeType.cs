/*
 * SR temporal range types; TRT_invalid is 0 and the rest count up from 1.
 */
namespace DraneRia.Images
{
    public enum E_TemporalRangeType
    {
        TRT_invalid = 0,
        TRT_Point,
        TRT_Multipoint,
        TRT_Segment,
        TRT_Multisegment,
        TRT_Begin,
        TRT_End
    }
}
