namespace DraneRia.Images.Graph
{
    /// <summary>
    /// This class provides data for a measure tool.
    /// </summary>
    public class FusionROIData
    {
        #region pubic members
        // Flag, if ROI is solid. If false ROI is a ring with a center hole.
        public bool IsSolid;
        // Average ROI value.
        public double Average;
        // Maximum ROI value.
        public double Maximum;
        #endregion
    }
}
