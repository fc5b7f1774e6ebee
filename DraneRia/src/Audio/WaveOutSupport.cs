/*
 * Capability bits a waveOut device reports, matching the Win32 WAVECAPS_* values.
 */
using System;

namespace DraneRia.Audio
{
    [Flags]
    internal enum WaveOutSupport : int
    {
        Pitch = 1,
        PlaybackRate = 2,
        Volume = 4,
        LRVolume = 8,
        Sync = 0x10,
        SampleAccurate = 0x20
    }
}
