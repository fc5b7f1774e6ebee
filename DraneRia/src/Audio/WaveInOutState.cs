/*
 * Wave device state; Stopped is 0, so it is also the default.
 */
namespace DraneRia.Audio
{
    public enum WaveInOutState
    {
        Stopped,
        Recording,
        Playing
    }
}
