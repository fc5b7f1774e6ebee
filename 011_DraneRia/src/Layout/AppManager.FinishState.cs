namespace DraneRia.Layout
{
    /// <summary>
    /// Explicit values keep each state's number fixed even if members are reordered.
    /// </summary>
    public enum FinishState
    {
        Rejected = 0,
        Dictated = 1,
        Finalized = 2
    }
}
