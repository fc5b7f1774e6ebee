/*
 * Wraps one Encounter for the viewer and turns its downloaded files into image and document
 * series. Expanding the item starts a download through StudyProviderAsync. UpdateFilesAsync checks
 * whether any file path is not yet loaded and, if so, has CreateSeriesList merge the files into
 * the existing series in parallel, with shared lists guarded by a static lock. UpdateState takes
 * such a list, installs it as Documents, runs ReadyAction once the download is ready and tells the
 * main viewer about new drafts. Dispose raises IsDisposing, which the series-building code polls
 * so it can stop early.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Serialization;
using DraneRia.DataAccess;
using DraneRia.Images;
using DraneRia.Layout;
using DraneRia.Utils;

namespace DraneRia.ViewModels
{
    /// <summary>
    /// Raises property-change events for IsExpanded, NoteTitle, IsNotesEmpty and Documents so that
    /// bindings refresh. Disposing releases every series built for the encounter.
    /// </summary>
    public class EncounterItemModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// When this is set, Data, FileCheckSum and DownloadInfo come from the parent, and _data is
        /// not read by Data.
        /// </summary>
        private RadiologyItemModel _parent;
        private Encounter _data;
        private bool _isExpanded;
        /// <summary>
        /// Volatile so that parallel workers in CreateSeriesList and the loop in UpdateFilesAsync
        /// see the flag set by Dispose on another thread without taking a lock.
        /// </summary>
        public volatile bool IsDisposing;

        /// <summary>
        /// With a parent, the item shares the parent's DownloadInfo object and starts expanded.
        /// Without one, it creates its own waiting DownloadInfo keyed by Data.Id and starts
        /// collapsed. Both set the field directly, so no download is started here.
        /// </summary>
        public EncounterItemModel(RadiologyItemModel parent, Encounter encounter)
        {
            _parent = parent;
            _data = encounter;
            if (_parent !=null)
            {
                FileCheckSum = _parent.Data.FileCheckSum;
                DownloadInfo = _parent.DownloadInfo;
                _isExpanded = true;
            }
            else
            {
                // Data returns _data here, because _parent is null.
                DownloadInfo = new DownloadInfoModel(Data.Id, DownloadState.Waiting, false, false);
                _isExpanded = false;
            }

            Procedures = new ObservableCollection<EncounterProcedureModel>(Data.Procedures.Select(t => new EncounterProcedureModel(t)));
            // Null rather than an empty array when the encounter has no billing info.
            BillingInfo = Data.BillinInfo!=null ? Data.BillinInfo.PanelInfo.Select(s => new BillingItem(s)).ToArray() : null;
            // Read once per item. A null rule makes CreateSeriesList fall back to the toolbar's
            // grouping settings.
            _rule = AppManager.Instance.ToolManager.ImageGroupingTool.GetRule(this);
        }

        public Encounter Data
        {
            get { return _parent != null ? _parent.Data.Encounter : _data; }
        }

        public DownloadInfoModel DownloadInfo { get; private set; }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    if (_isExpanded)
                    {
                        // Expanding starts a download only if no series have been built yet and
                        // none is already running. Collapsing never stops a download.
                        if (_documents == null && DownloadInfo.State != DownloadState.Downloading)
                        {
                            StudyProviderAsync.DownloadEncounters(new DownloadInfoModel[] { DownloadInfo }, null);
                        }
                    }

                    OnPropertyChanged("IsExpanded");
                }
            }
        }

        public DateTime Date
        {
            get { return Data.Date; }
        }

        public bool IsImported
        {
            get { return  Data.CreationType == EncounterCreationType.Import; }
        }

        public bool IsRepository
        {
            get { return Data.CreationType == EncounterCreationType.Repository; }
        }


        public string EncounterToolTip
        {
            get
            {
                switch (Data.CreationType)
                {
                    case EncounterCreationType.Repository:
                        return "DI-R Encounter";
                    case EncounterCreationType.Import:
                        return "Imported Encounter";
                    default:
                        return null;
                }
            }
        }
        public string NoteTitle
        {
            // For example, with three notes the title is "Notes - 3". A null or empty list gives
            // "Add Note".
            get { return Data.Notes !=null && Data.Notes.Count>0 ? "Notes - " + Data.Notes.Count : "Add Note"; }
        }

        public bool IsNotesEmpty 
        {
            get { return Data.Notes == null || !Data.Notes.Any(); }
        }

        /// <summary>
        /// The Notes list is not observed, so callers must call this after changing notes to
        /// refresh both bound properties.
        /// </summary>
        public void UpdateNotes()
        {
            OnPropertyChanged("NoteTitle");
            OnPropertyChanged("IsNotesEmpty");
        }

        public ObservableCollection<EncounterProcedureModel> Procedures { get; private set; }

        public BillingItem[] BillingInfo { get; private set; }

        /// <summary>
        /// Held while UpdateFilesAsync reads and rebuilds the series and while Dispose tears them
        /// down.
        /// </summary>
        private readonly object _documentsLock = new object();
        private ObservableCollection<ImageSeriesModel> _documents;
        public ObservableCollection<ImageSeriesModel> Documents
        {
            get { return _documents; }
        }

        public List<DicomStorage> Storages { get; set; }

        private ImageGroupingRule _rule;
        /// <summary>
        /// Invoked at most once by UpdateState, when the download state reaches Ready or beyond,
        /// and cleared afterwards.
        /// </summary>
        public Action<EncounterItemModel> ReadyAction;
        public List<HangingProtocolParam> HangingProtocolParams;
        /// <summary>
        /// Static, so it serializes series-list changes across all encounter items, not just across
        /// the parallel iterations of one call.
        /// </summary>
        private static object _createLock = new object();

        /// <summary>
        /// Worksheets get their own ElectronicWorksheet type only when separateSheets is set and
        /// the file is a document. Otherwise they, and any unlisted file type, join the FinalReport
        /// series.
        /// </summary>
        private ImageSeriesType GetSeriesType(FileType from, bool isDocument, bool separateSheets)
        {
            switch (from)
            {
                case FileType.Study:
                    return ImageSeriesType.Study;
                case FileType.DicomPresentation:
                    return ImageSeriesType.DicomPresentation;
                case FileType.Worksheet:
                    return separateSheets && isDocument ? ImageSeriesType.ElectronicWorksheet : ImageSeriesType.FinalReport;
                case FileType.Report:
                    return ImageSeriesType.FinalReport;
                case FileType.StructReport:
                    return ImageSeriesType.StructReport;
                default:
                    return ImageSeriesType.FinalReport;
            }
        }

        /// <summary>
        /// Returns true when info1 sorts strictly before info2. The keys are compared in order:
        /// study UID (ordinal), series date with null as MinValue, series number, then series UID.
        /// The last two keys are acquisition date then instance number, or the reverse, depending
        /// on the toolbar setting. Equal keys return false. For example, in the same series,
        /// instance 5 against instance 7 gives 7.CompareTo(5)=1, so the result is true.
        /// </summary>
        private bool IsDicomGreater(DicomFileInfo info1, DicomFileInfo info2)
        {
            int c = string.Compare(info2.StudyInstanceUid, info1.StudyInstanceUid, StringComparison.Ordinal);
            if (c != 0)
                return c > 0;
            c = (info2.SeriesDate ?? DateTime.MinValue).CompareTo(info1.SeriesDate ?? DateTime.MinValue);
            if (c != 0)
                return c > 0;
            c = info2.SeriesNumber.CompareTo(info1.SeriesNumber);
            if (c != 0)
                return c > 0;
            c = string.Compare(info2.SeriesInstanceUid, info1.SeriesInstanceUid, StringComparison.Ordinal);
            if (c != 0)
                return c > 0;
            if (AppManager.Instance.ToolbarViewModel.SortByAcquisitionFirst)
            {
                c = (info2.AcquisitionDate ?? DateTime.MinValue).CompareTo(info1.AcquisitionDate ?? DateTime.MinValue);
                if (c != 0)
                    return c > 0;
                c = info2.InstanceNumber.CompareTo(info1.InstanceNumber);
                return c > 0;
            }
            c = info2.InstanceNumber.CompareTo(info1.InstanceNumber);
            if (c != 0)
                return c > 0;
            c = (info2.AcquisitionDate ?? DateTime.MinValue).CompareTo(info1.AcquisitionDate ?? DateTime.MinValue);
            return c > 0;
        }

        /// <summary>
        /// The returned list is a new list, but it holds the same series objects as
        /// existSeriesList, and those gain and lose images here. For historical encounters,
        /// structured reports are skipped, series are locked and worksheet editing is off.
        /// </summary>
        public List<ImageSeriesModel> CreateSeriesList(IEnumerable<ImageSeriesModel> existSeriesList, EncounterFiles data, int currentStaffId, bool isHystorical)
        {
            var resultSeries = existSeriesList != null ? existSeriesList.ToList() : new List<ImageSeriesModel>();
            // Settings are read once, before the parallel loop, so every file in one call uses the
            // same grouping.
            var groupType = _rule != null ? _rule.Type : AppManager.Instance.ToolbarViewModel.ImagesGroupType;
            var multiSeparate = _rule != null ? _rule.IsMultiDicomSeparate : AppManager.Instance.ToolbarViewModel.IsMultiDicomSeparate;
            var useCardioGrouping = _rule != null ? _rule.UseCardiologyGrouping : AppManager.Instance.ToolbarViewModel.UseCardiologyGrouping;
            var showWorksheetFirst = AppManager.Instance.ToolbarViewModel.IsWorksheetsFirst;
            var worksheetEditing = !isHystorical && AppManager.Instance.ToolbarViewModel.WorksheetEditing;
            var trimModality = AppManager.Instance.ToolbarViewModel.TrimmingModality;

            // Files are parsed concurrently. resultSeries, series images and Storages are only
            // touched inside _createLock, while opening DICOM and PDF files happens outside it.
            Parallel.ForEach(data.Files, file =>
            {
                if (IsDisposing)
                    return;
                if (isHystorical && file.DocType == FileType.StructReport)
                    return;

                ImageElement finded = null;
                // Looks for an image with the same FileId and IsDocument. The same path means the
                // file is already loaded and is skipped. A different path means the file was
                // replaced: the consecutive run of its images (a multi-frame or multi-page file
                // yields several) is disposed and removed, and the thumbnail cleared, so the file
                // is rebuilt below. The break only leaves the inner loop.
                lock (_createLock)
                {
                    foreach (var series in resultSeries)
                    {
                        for (int i = 0; i < series.Images.Count; i++)
                        {
                            if (series.Images[i].Id == file.FileId && series.Images[i].IsDocument == file.IsDocument)
                            {
                                if (series.Images[i].ImageSource.FileName != file.FilePath)
                                {
                                    while (series.Images.Count > i && series.Images[i].Id == file.FileId && series.Images[i].IsDocument == file.IsDocument)
                                    {
                                        series.Images[i].ImageSource.Dispose();
                                        series.Images.RemoveAt(i);
                                    }
                                    series.ClearThumb();
                                    break;
                                }
                                finded = series.Images[i];
                                break;
                            }
                        }
                    }
                }
                // Checked again because Dispose may have run while this iteration waited for the
                // lock.
                if (IsDisposing || finded != null)
                    return;

                // Worksheet editing decides whether worksheets get separate series.
                ImageSeriesType seriesType = GetSeriesType(file.DocType, file.IsDocument, worksheetEditing);
                // By default the type name is the uid, so all reports share one series. Worksheet
                // files append FileId so that each file gets its own series.
                string seriesUid = seriesType.ToString();
                var seriesDesc = seriesType.GetDescription();
                // Stays empty for every file that is not parsed as DICOM.
                string modality = String.Empty;

                ViewerDicomFile df = null;
                switch (seriesType)
                {
                    case ImageSeriesType.ElectronicWorksheet:
                        seriesUid += file.FileId;
                        break;
                    // The provider's study files are the DICOM images (and saved presentation states).
                    case ImageSeriesType.Study:
                    case ImageSeriesType.DicomPresentation:
                        seriesDesc = null;
                        // An open failure is logged and leaves df null, which is handled below as
                        // a bad DICOM file.
                        try
                        {
                            df = ViewerDicomFile.Open(file.FilePath, true);
                        }
                        catch (Exception e)
                        {
                            AppManager.LogError(null, e);
                        }
                        if (df != null)
                        {
                            // Presentation-state files only feed Storages and produce no images.
                            // The return ends this file's iteration only.
                            if (df.Info.Type == DicomType.Presentation)
                            {
                                AddStorageItem(file.FilePath);
                                return;
                            }
                            if (df.Info.AcquisitionDate.HasValue)
                                file.CreateDate = df.Info.AcquisitionDate.Value;
                            modality = df.Info.Modality;
                            seriesDesc = null;
                            // Any other group type keeps the type name as the uid. Prefixes then
                            // split the group: grouping by series with uid "1.2.3" and 30 frames
                            // gives "multi_1.2.3" when multi-frame separation is on, and with
                            // cardiology grouping and view "X" it becomes "cardio_X_multi_1.2.3".
                            switch (groupType)
                            {
                                case GroupImagesType.Study:
                                    seriesUid = df.Info.StudyInstanceUid;
                                    seriesDesc = df.Info.StudyDescription;
                                    break;
                                case GroupImagesType.Series:
                                    seriesUid = df.Info.SeriesInstanceUid;
                                    seriesDesc = df.Info.SeriesDescription;
                                    break;
                                case GroupImagesType.Modality:
                                    seriesUid = df.Info.Modality;
                                    break;
                            }
                            if (multiSeparate && df.Info.NumberOfFrames>1)
                            {
                                seriesUid = "multi_" + seriesUid;
                            }
                            if (useCardioGrouping && !string.IsNullOrEmpty(df.Info.ViewName))
                            {
                                seriesDesc = df.Info.ViewName;
                                seriesUid = "cardio_" + df.Info.ViewName + "_" + seriesUid;
                            }

                        }
                        else
                        {
                            // An unreadable DICOM file is moved into a Pdf-typed series whose uid
                            // and modality are "Bad DICOM", and it gets a placeholder image below.
                            seriesUid = modality = "Bad DICOM";
                            seriesType = ImageSeriesType.Pdf;
                        }
                        break;
                    case ImageSeriesType.StructReport:
                        break;
                }

                List<ImageElement> newItems = new List<ImageElement>();
                try
                {
                    // Files with a .pdf extension that were not opened as DICOM, including bad
                    // DICOM files, become one element per page.
                    var extFile = Path.GetExtension(file.FilePath);
                    if (df == null && extFile != null && ".pdf".Equals(extFile.ToLower()))
                    {
                        InitFilePdf(file, newItems);
                    }
                    else if (seriesType == ImageSeriesType.Pdf)
                    {
                        // Placeholder bitmap with an empty file name, used for the bad DICOM case.
                        newItems.Add(new ImageElement(file.FileId, file.IsDocument, file.CreateDate, file.DocType, new ViewerImageSource("", ViewerImageSource.FakeBitmap), null));
                    }
                    else if (df != null)
                    {
                        Action<ViewerImageSource> onItemCreated = (item) =>
                        {
                            var imageItem = item as ViewerDicomImage;
                            // An annotation path ending in ".trd" is attached only to DICOM images
                            // whose modality passes the trimming filter.
                            var annotationTmp =
                                imageItem != null &&
                                ToolbarViewModel.CheckFilterItem(trimModality, imageItem.Info.Modality)
                                    ? file.FilePath + ".trd"
                                    : null;
                            newItems.Add(new ImageElement(file.FileId, file.IsDocument, file.CreateDate, file.DocType, item, annotationTmp));
                        };
                        // Each source the DICOM file creates, such as one per frame, is added as
                        // its own element in creation order.
                        df.CreateSources(onItemCreated);
                    }
                    else
                    {
                        newItems.Add(new ImageElement(file.FileId, file.IsDocument, file.CreateDate, file.DocType, new ViewerImageSource(file.FilePath, true), null));
                    }

                    // A file that yields no elements adds nothing, and no empty series is created.
                    if (!newItems.Any())
                        return;

                    ImageSeriesModel series2;
                    int newIndx = 0;
                    lock (_createLock)
                    {
                        // Series are matched by type and uid together, so the same uid under two
                        // types makes two series.
                        series2 = resultSeries.FirstOrDefault(t => t.SeriesType == seriesType && t.SeriesUid == seriesUid);
                        if (series2 == null)
                        {
                            // Read-only for historical encounters and structured reports. Locked
                            // when historical or when another radiologist owns the file.
                            series2 = new ImageSeriesModel(seriesType, seriesUid, seriesDesc, modality, isHystorical || seriesType == ImageSeriesType.StructReport, file.ProcedureIds, file.IsDocument,
                            file.IsDocument && Data.AddendumRequests!=null ? Data.AddendumRequests.FirstOrDefault(t=>t.Id == file.FileId) : null,
                                null, this)
                            {
                                StatusTime = file.StatusTime,
                                Radiologist = file.Radiologist,
                                IsLocked = isHystorical || file.Radiologist != null && file.Radiologist.Id != currentStaffId,
                                DocumentId = file.FileId
                            };
                            // Draft documents in worklist items stay editable even when another
                            // radiologist owns them.
                            if (series2.IsLocked && series2.IsDocument && file.DocumentStatus == DocumentStatus.Draft && _parent!=null && _parent.Kind.HasFlag(RadiologyItemKind.Worklist))
                            {
                                series2.IsLocked = false;
                            }
                            if (file.IsDocument)
                            {
                                series2.DocumentStatus = file.DocumentStatus;
                            }
                            // A new series goes before the first series of a higher numeric type,
                            // or of the same type whose first image is newer than this file. This
                            // keeps series ordered by type, then by date.
                            int insertIndx = 0;
                            foreach (var xs in resultSeries)
                            {
                                if ((int)xs.SeriesType > (int)series2.SeriesType ||
                                    (xs.SeriesType == series2.SeriesType && xs.Images.Count > 0 && xs.Images[0].CreateDate > file.CreateDate))
                                    break;
                                ++insertIndx;
                            }
                            resultSeries.Insert(insertIndx, series2);
                        }
                        else
                        {
                            // An existing document series takes the status of the latest processed
                            // file.
                            if (file.IsDocument)
                            {
                                series2.StatusTime = file.StatusTime;
                                series2.DocumentStatus = file.DocumentStatus;
                            }
                        }
                        switch (file.DocType)
                        {
                            case FileType.Report:
                            case FileType.Worksheet:
                                // Ranks reports against other files: with worksheets first, a
                                // worksheet ranks 1 and a report -1, and without that setting the
                                // signs flip. The new item goes before the first lower-ranked
                                // item, or the first same-ranked newer one. For example, with
                                // worksheets first and [worksheet Jan, report Feb], a report from
                                // March lands at index 2.
                                int coeff = (showWorksheetFirst ? 1 : -1) * (file.DocType == FileType.Report ? -1 : 1);
                                foreach (var t in series2.Images)
                                {
                                    int cur = (showWorksheetFirst ? 1 : -1) * (t.FileType == FileType.Report ? -1 : 1);
                                    if (coeff > cur || coeff == cur && t.CreateDate > file.CreateDate)
                                        break;
                                    ++newIndx;
                                }
                                break;
                            case FileType.Study:
                            case FileType.DicomPresentation:
                                // DICOM images stay in IsDicomGreater order, and insertion stops
                                // at the first item that is not a dataset source. When df is null,
                                // the item goes at index 0.
                                if (df != null)
                                {
                                    foreach (var t in series2.Images)
                                    {
                                        var src = t.ImageSource as ViewerDatasetSource;
                                        if (src == null || IsDicomGreater(df.Info, src.Info))
                                            break;
                                        ++newIndx;
                                    }
                                }
                                break;
                            case FileType.StructReport:
                                // Structured reports are kept newest first. The default branch
                                // below keeps oldest first.
                                foreach (var t in series2.Images)
                                {
                                    if (t.CreateDate < file.CreateDate)
                                        break;
                                    ++newIndx;
                                }
                                break;
                            default:
                                foreach (var t in series2.Images)
                                {
                                    if (t.CreateDate > file.CreateDate)
                                        break;
                                    ++newIndx;
                                }
                                break;
                        }

                        // Items are inserted consecutively, so frames and pages keep their order.
                        foreach (var item in newItems)
                        {
                            series2.AddImage(newIndx, item);
                            ++newIndx;
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppManager.LogError("Series list generating error", ex);
                }
            });

            // Runs after every file is done. It refreshes titles and, for each distinct series
            // instance UID in the DICOM series, loads a saved annotation temp file if one exists.
            foreach (var s in resultSeries)
            {
                s.UpdateTitle();
                if (s.SeriesType == ImageSeriesType.Study || s.SeriesType == ImageSeriesType.DicomPresentation)
                {
                    foreach (var annPath in s.Images.Where(t => t.ImageSource is ViewerDicomSource)
                            .Select(t => (t.ImageSource as ViewerDicomSource).Info.SeriesInstanceUid).Distinct().ToArray())
                    {
                        if (!String.IsNullOrEmpty(annPath))
                        {
                            string a;
                            if (File.Exists(a = DicomStorage.AnnotationTmpFile(annPath)))
                                AddStorageItem(a);
                        }
                    }
                }
            }

            return resultSeries;
        }

        /// <summary>
        /// The file is parsed outside the lock. Storages is created on first use, and an entry with
        /// the same SOP instance UID is replaced, not duplicated. A parse failure is logged and the
        /// file skipped.
        /// </summary>
        private void AddStorageItem(string filePath)
        {
            try
            {
                var stg = new DicomStorage(filePath);
                lock (_createLock)
                {
                    if (Storages == null)
                    {
                        Storages = new List<DicomStorage>();
                    }
                    int f = Storages.FindIndex(t => t.AnnotationData.SopInstanceUid == stg.AnnotationData.SopInstanceUid);
                    if (f>=0)
                    {
                        Storages[f] = stg;
                    }
                    else
                    {
                        Storages.Add(stg);
                    }
                }
            }
            catch (Exception e)
            {
                DraneRia.Layout.AppManager.LogError("DicomStorage ERROR", e);
            }
        }

        private void InitFilePdf(FileSpec file, List<ImageElement> newItems)
        {
            // Every page element shares this one PDFData object.
            PDFData pdf = new PDFData(file.FilePath, true);
            int cnt = pdf.GetPageCount();
            if (cnt>0)
            {
                for (int i = 0; i < cnt; i++)
                {
                    newItems.Add(new ImageElement(file.FileId, file.IsDocument, file.CreateDate, file.DocType, new ViewerPdfSource(pdf, i, file.FilePath), null));
                }
                pdf.Free();
            }
            else
            {
                pdf.Dispose();
                newItems.Add(new ImageElement(file.FileId, file.IsDocument, file.CreateDate, file.DocType, new ViewerImageSource(null, ViewerImageSource.FakeBitmap), null));
            }
        }

        public long FileCheckSum { get; private set; }

        /// <summary>
        /// Runs synchronously on the calling thread and holds _documentsLock throughout. It returns
        /// null when data or its files are missing or when no file is new. FileCheckSum is taken
        /// from the data only while it is still negative.
        /// </summary>
        public List<ImageSeriesModel> UpdateFilesAsync(EncounterFiles data)
        {
            List<ImageSeriesModel> list = null;
            if (data != null && data.Files != null)
            {
                if (FileCheckSum < 0)
                    FileCheckSum = data.CheckSum;
                bool isNew = false;
                lock (_documentsLock)
                {
                    // With no series yet, any file counts as new. Otherwise the files are new as
                    // soon as one path matches no image in any series.
                    if (Documents == null || !Documents.Any())
                    {
                        isNew = data.Files.Any();
                    }
                    else
                    {
                        foreach (var file in data.Files)
                        {
                            isNew = Documents.SelectMany(d => d.Images).FirstOrDefault(t => t.ImageSource.FileName == file.FilePath) == null;
                            if (isNew)
                                break;
                        }
                    }
                    if (isNew)
                    {
                        bool isHystorical = false;
                        lock (AppManager.Instance.MainViewerModel.CurrentLock)
                        {
                            // Historical means the main viewer shows a different encounter. A null
                            // current viewer counts as not historical.
                            isHystorical = AppManager.Instance.MainViewerModel.Current != null && AppManager.Instance.MainViewerModel.Current.EncounterId!=Data.Id;
                        }
                        // Documents may be null, in which case CreateSeriesList starts from an
                        // empty list.
                        list = CreateSeriesList(Documents, data, (System.Windows.Application.Current as App).User.StaffId, isHystorical);
                        if (!IsDisposing)
                        {
                            foreach (var s in list)
                            {
                                if (IsDisposing)
                                    break;
                                // Freezing the thumbnails lets these WPF objects be used from
                                // threads other than the one that built them.
                                if (s.Thumb.CanFreeze)
                                    s.Thumb.Freeze();
                            }
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Progress is always updated. A non-null list replaces Documents with a new collection.
        /// Mask 1 means the first list ever. Mask 2 means a new draft document absent from the
        /// previous list. Both masks are computed before the replacement, so this order matters.
        /// </summary>
        public void UpdateState(EncounterStateInfo info, List<ImageSeriesModel> fileList)
        {
            DownloadInfo.SetFileInfo(info.State, info.FilesTotal, info.FilesReady);

            byte newFileMask = 0;
            if (fileList != null)
            {
                if (_documents == null)
                {
                    newFileMask = 1;
                }
                else if (fileList.Any(t => t.IsDocument && t.DocumentStatus == DocumentStatus.Draft && !_documents.Any(d => d.IsDocument && d.DocumentId == t.DocumentId)))
                {
                    newFileMask = 2;
                }

                _documents = new ObservableCollection<ImageSeriesModel>(fileList);
                OnPropertyChanged("Documents");
            }
            // Relies on the enum order, in which every state from Ready onward counts as finished.
            if (DownloadInfo.State >= DownloadState.Ready)
            {
                if (ReadyAction != null)
                {
                    ReadyAction(this);
                    ReadyAction = null;
                }
            }
            if (newFileMask>0)
            {
                // Only the encounter shown in the main viewer refreshes its draft list. Typing
                // auto-open is checked only on the first load.
                if (AppManager.Instance.MainViewerModel.Current?.Encounter == this)
                {
                    AppManager.Instance.MainViewerModel.SetDraftList();
                    if (newFileMask == 1)
                    {
                        AppManager.Instance.CheckTypingAutoOpen();
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copied to a local so that an unsubscribe between the check and the call cannot cause
            // a null call.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The flag is raised before taking the lock, so running series work stops early. Each
        /// series is then disposed and Documents set to null.
        /// </summary>
        public void Dispose()
        {
            ReadyAction = null;
            IsDisposing = true;
            lock (_documentsLock)
            {
                if (_documents != null)
                {
                    foreach (var s in _documents)
                    {
                        s.Dispose();
                    }
                    _documents.Clear();
                    _documents = null;
                }
            }
        }
    }

}
