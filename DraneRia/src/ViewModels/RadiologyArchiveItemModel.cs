/*
 * List item for archived encounters, adding the archive operation's date and status description to
 * the base radiology item.
 */
using System;
using DraneRia.Utils;
using DraneRia.DataAccess;

namespace DraneRia.ViewModels
{
    public class RadiologyArchiveItemModel : RadiologyItemModel
    {
        public RadiologyArchiveItemModel(RadiologyItemArchive data, RadiologyItemKind kind, DownloadState state)
            : base(data, false, kind, state)
        { }

        /// <summary>
        /// Both properties cast Data to RadiologyItemArchive, so Data must be of that type.
        /// </summary>
        public DateTime OperationDate { get { return (Data as RadiologyItemArchive).Operation.OperationDate; } }

        public String Status { get { return InternalUtils.GetDescription((Data as RadiologyItemArchive).Operation.Status); } }
    }
}
