/*
 * Plain data holder for X and Y pixel spacing plus a unit string.
 */
namespace DraneRia.Images
{
	public class CalibrationParams
	{
		public double PixelSpacingX;
		public double PixelSpacingY;
		public string Unit;
	}
}
