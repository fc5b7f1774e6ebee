using System;
using System.Collections.Generic;
using DraneRia.ViewModels;

namespace DraneRia.Images
{
    /// <summary>
    /// The DICOM sources of one series (same SeriesInstanceUid) inside an ImageSeriesModel, with
    /// the MPR volume built from them once (MPRTool).
    /// </summary>
    public class DicomSeries : IDisposable
    {
        public DicomSeries(string seriesUid, ImageSeriesModel seriesModel)
        {
            SeriesUid = seriesUid;
            SeriesModel = seriesModel;
            Items = new List<ViewerDicomSource>();
        }

        public string SeriesUid { get; private set; }
        public ImageSeriesModel SeriesModel { get; private set; }
        public List<ViewerDicomSource> Items { get; private set; }
        public MPRData MPRData { get; set; }

        /// <summary>
        /// Frees the MPR volume; the sources themselves belong to the series model.
        /// </summary>
        public void Dispose()
        {
            if (MPRData != null)
            {
                MPRData.Dispose();
                MPRData = null;
            }
        }
    }
}
