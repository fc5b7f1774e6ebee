/*
 * Carries a recorder's new WaveInOutState to event handlers; State is set once, in the
 * constructor.
 */
using System;

namespace DraneRia.Audio
{
    /// <summary>
    /// The recorder's new state.
    /// </summary>
    public class AudioRecorderStateEvent : EventArgs
    {
        public WaveInOutState State { get; private set; }

        public AudioRecorderStateEvent(WaveInOutState state)
        {
            State = state;
        }
    }
}
