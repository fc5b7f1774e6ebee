/*
 * Loads the radiology archive in pages of 50 through StudyProviderAsync and appends the results to
 * ListSource on the UI thread.
 */
using System;
using System.Linq;
using System.Windows;
using DraneRia.Utils;
using DraneRia.DataAccess;

namespace DraneRia.ViewModels
{
    public class RadiologyArchiveList : RadiologyBaseList
    {
        public const int RequestedRecordCount = 50;

        public bool HaveMoreRecords { get; private set; }

        private int _pageNumber;

        public bool NeedDefault = true;

        public void Search(bool isNewSearch, Action<string> postAction)
        {
            // Calls that arrive while a load is running return without calling postAction.
            if (_isRefreshing)
            {
                return;
            }

            IsRefreshing = true;
            var pageNumber = (isNewSearch ? 0 : _pageNumber + 1);
            // Asks for one record more than a page holds, only to learn whether another page
            // exists. Example: the next page after page 1 asks for 51 records from offset 100; if
            // 51 arrive, HaveMoreRecords is true and 50 are added.
            StudyProviderAsync.GetRadiologyEncounterArchive(pageNumber * RequestedRecordCount, RequestedRecordCount + 1, (list, error) => Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (String.IsNullOrEmpty(error))
                {
                    // The page number advances only on success, so a failed "load more" retries
                    // the same page next time.
                    _pageNumber = pageNumber;
                    HaveMoreRecords = list.Count() > RequestedRecordCount;
                    OnPropertyChanged("HaveMoreRecords");

                    if (isNewSearch)
                    {
                        ListSource.Clear();
                    }
                    foreach (var item in list.Take(RequestedRecordCount))
                    {
                        ListSource.Add(new RadiologyArchiveItemModel(item, RadiologyItemKind.RadHistory, DownloadState.Ready));
                    }
                    FillDisplayList(null);
                }

                IsRefreshing = false;
                // Always called, with the error text, which is null or empty on success; it runs
                // after IsRefreshing is cleared.
                postAction(error);
            })));
        }
    }
}
