/*
 * Holds a pixel ratio and a unit name as public fields.
 */
namespace DraneRia.Images {
    public class RulerCalibration {
        public double PixelRatio;
        public string Unit;
    }
}
