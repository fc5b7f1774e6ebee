/*
 * Scope a scroll applies to, numbered explicitly from AllData = 0 to Modality = 3.
 */
namespace DraneRia.Layout
{
    public enum ScrollType
    {
        AllData = 0,
        CurrentSeries = 1,
        AllSeries = 2,
        Modality = 3,
    }
}
