/*
 * Maps a bit depth to a step size taken from a fixed 16-entry table, with the depth clamped to
 * 1..16 first.
 */
using System.Windows;

namespace DraneRia.Layout.ToolManagment.Tools
{
    class SensitivityMap
    {
        private static readonly double[] _increment;

        static SensitivityMap()
        {
            // Index is bitDepth minus one, and the step grows with depth: depths 1–2 give fine
            // steps, 9 and above give 5 or 10.
            _increment = new double[16];
            _increment[0] = 0.05;
            _increment[1] = 0.1;
            _increment[2] = 0.5;
            _increment[3] = 0.5;
            _increment[4] = 1.0;
            _increment[5] = 1.0;
            _increment[6] = 1.0;
            _increment[7] = 1.0;
            _increment[8] = 5;
            _increment[9] = 5;
            _increment[10] = 5;
            _increment[11] = 5;
            _increment[12] = 10;
            _increment[13] = 10;
            _increment[14] = 10;
            _increment[15] = 10;
        }

        public double this [int bitDepth]
        {
            get
            {
                // Examples: bitDepth 12 reads index 11 and returns 5. bitDepth 20 is clamped to 16
                // and returns 10. bitDepth 0 is raised to 1 and returns 0.05.
                if (bitDepth > 16)
                    bitDepth = 16;
                if (bitDepth < 1)
                    bitDepth = 1;
                return _increment[bitDepth - 1];
            }
        }
    }
}
