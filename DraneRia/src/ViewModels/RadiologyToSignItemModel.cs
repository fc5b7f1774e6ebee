using System.Linq;
using DraneRia.DataAccess;

namespace DraneRia.ViewModels
{
    /// <summary>
    /// A study of the To Sign list with its reports.
    /// </summary>
    public class RadiologyToSignItemModel : RadiologyItemModel
    {
        public RadiologyToSignItemModel(RadiologyItemReports data, DownloadState state)
            : base(data, false, RadiologyItemKind.ToSign, state)
        {
            TypedReports = (data.Reports ?? new TypedReport[0]).Select(t => new TypedReportModel(t)).ToArray();
        }

        public TypedReportModel[] TypedReports { get; private set; }

        /// <summary>
        /// The report texts were prepared for the preview once.
        /// </summary>
        public bool TextInitialized { get; set; }
    }
}
