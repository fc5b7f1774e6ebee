namespace DraneRia.Layout
{
    /// <summary>
    /// Explicit values keep each state's number fixed even if members are reordered.
    /// </summary>
    public enum FinishState
    {
        Rejected = 0,
        Dictated = 1,
        Finalized = 2,
        // Names the viewer reads: signing completes (finalizes) the study; a rejection closes it
        // unsaved.
        Complete = Finalized,
        Signed = Finalized,
        Closed = Rejected,
        Unsaved = Rejected
    }
}
