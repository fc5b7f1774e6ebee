/*
 * None is 0, three plane orientations take 1 to 3, then Maximum, Average and Minimum take 4 to 6.
 */
namespace DraneRia.Images
{
    public enum MPRKind
    {
        None = 0,
        Coronal = 1,
        Sagittal = 2,
        Axial = 3,
        Maximum = 4,
        Average = 5,
        Minimum = 6
    }
}
