/*
 * Three-dimensional SR graphic types; GT3_invalid is 0 and the rest count up from 1.
 */
namespace DraneRia.Images
{
    public enum E_GraphicType3D
    {
        GT3_invalid = 0,
        GT3_Point,
        GT3_Multipoint,
        GT3_Polyline,
        GT3_Polygon,
        GT3_Ellipse,
        GT3_Ellipsoid
    }
}
