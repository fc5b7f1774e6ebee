/*
 * Flag bits of a wave buffer header, matching the Win32 WHDR_* values.
 */
using System;

namespace DraneRia.Audio
{
    [Flags]
    public enum WaveHeaderFlags : int
    {
        BeginLoop = 4,
        Done = 1,
        EndLoop = 8,
        InQueue = 0x10,
        Prepared = 2,
    }
}
