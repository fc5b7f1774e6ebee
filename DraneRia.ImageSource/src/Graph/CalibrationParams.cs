/*
 * Carries per-axis pixel spacing and a unit label that tools multiply pixel distances by.
 */
namespace DraneRia.ImageSource.Graph
{
    public class CalibrationParams
    {
        public double PixelSpacingX;
        public double PixelSpacingY;
        public string Unit;
    }
}
