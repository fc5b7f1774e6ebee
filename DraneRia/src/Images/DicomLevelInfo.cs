namespace DraneRia.Images
{
    /// <summary>
    /// Contains level information about a image. Level infos are used by automatic level correction.
    /// </summary>
    public class DicomLevelInfo
    {
        #region public members
        // absolute minimum grayvalue or color intensity
        public float AbsMinimum;
        // absolute maximum grayvalue or color intensity
        public float AbsMaximum;
        // minimum grayvalue or color intensity (lower procentual border)
        public float Minimum;
        // maximum grayvalue or color intensity (upper procentual border)
        public float Maximum;
        // recale linear
        public bool Rescaling;
        // intercept (rescaling) or black level
        public float Intercept;
        // slope (rescaling) or peak white level
        public float Slope;
        // windows center
        public float WindowCenter;
        // windows width
        public float WindowWidth;
        #endregion
    }
}
