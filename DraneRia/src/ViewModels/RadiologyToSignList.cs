/*
 * Loads the To Sign tab from StudyProviderAsync a page at a time. Each page becomes
 * RadiologyToSignItemModel rows, which the base class filters and sorts into List. IsSigning is a
 * flag with change notification for a group signature.
 */
using System;
using System.Linq;
using DraneRia.DataAccess;

namespace DraneRia.ViewModels
{
    /// <summary>
    /// The To Sign tab: the user's studies with reports waiting for signature, in pages of 50.
    /// </summary>
    public class RadiologyToSignList : RadiologyBaseList
    {
        public const int RequestedRecordCount = 50;

        public bool HaveMoreRecords { get; private set; }

        public bool NeedDefault = true;

        private int _pageNumber;

        private bool _isSigning;
        /// <summary>
        /// A group signature is running.
        /// </summary>
        public bool IsSigning
        {
            get { return _isSigning; }
            set
            {
                if (_isSigning != value)
                {
                    _isSigning = value;
                    OnPropertyChanged("IsSigning");
                }
            }
        }

        public void Search(bool isNewSearch, Action<string> postAction)
        {
            // Drops the call while a request is running.
            if (_isRefreshing)
                return;
            IsRefreshing = true;
            var pageNumber = isNewSearch ? 0 : _pageNumber + 1;
            // Skips pageNumber × 50 rows and asks for 51. A 51st row only sets HaveMoreRecords and
            // is not added. _pageNumber moves only on success, so a failed next page is asked for
            // again.
            StudyProviderAsync.GetEncountersToSign(pageNumber * RequestedRecordCount, RequestedRecordCount + 1, (list, error) =>
            {
                if (string.IsNullOrEmpty(error))
                {
                    _pageNumber = pageNumber;
                    HaveMoreRecords = list.Length > RequestedRecordCount;
                    OnPropertyChanged("HaveMoreRecords");
                    if (isNewSearch)
                        ListSource.Clear();
                    foreach (var item in list.Take(RequestedRecordCount))
                        ListSource.Add(new RadiologyToSignItemModel(item, DownloadState.None));
                    FillDisplayList(null);
                }
                IsRefreshing = false;
                postAction(error);
            });
        }
    }
}
