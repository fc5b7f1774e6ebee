/*
 * Two-dimensional SR graphic types; GT_invalid is 0 and the rest count up from 1.
 */
namespace DraneRia.Images
{
    public enum E_GraphicType
    {
        GT_invalid = 0,
        GT_Point,
        GT_Multipoint,
        GT_Polyline,
        GT_Circle,
        GT_Ellipse
    }
}
