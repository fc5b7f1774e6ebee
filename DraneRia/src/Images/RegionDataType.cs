namespace DraneRia.Images
{
    /// <summary>
    /// Тип региона измерения (статистики)
    /// взят из спецификации DICOM
    /// </summary>
    public enum RegionDataType
    {
        /// <summary>
        /// Implicit values run from None at 0 to Other at 18; inserting a member shifts every later
        /// value.
        /// </summary>
        None = 0,
        Tissue, //ткани в общем
        ColorFlow,
        PWSpectralDoppler,
        CWSpectralDoppler,
        DopplerMeanTrace,
        DopplerModeTrace,
        DopplerMaxTrace,
        VolumeTrace,
        ddtVolumeTrace,
        ECGTrace,
        PulseTrace,
        PhonocardiogramTrace,
        GrayBar,
        ColorBar,
        IntegrattedBackscatter,
        AreaTrace,
        ddtAreaTrace,
        Other
    }
}
