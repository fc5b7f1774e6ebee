using System;

namespace DraneRia.Audio
{
    /// <summary>
    /// The microphone level of the last recorded buffer, its peak in percent of full scale (0-100).
    /// </summary>
    public class SampleEventArgs : EventArgs
    {
        public int Sample { get; private set; }

        public SampleEventArgs(int sample)
        {
            Sample = sample;
        }
    }
}
