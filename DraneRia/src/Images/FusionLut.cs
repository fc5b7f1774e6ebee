/*
 * Colour lookup tables selectable for image fusion; None is 0 and is the default.
 */
namespace DraneRia.Images
{
    public enum FusionLut
    {
        None,
        HotIron,
        PET,
        HotMetalBlue,
        PETStep20,
        Rainbow
    }
}
