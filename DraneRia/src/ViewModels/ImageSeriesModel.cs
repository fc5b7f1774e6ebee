/*
 * Holds one displayable series: its images, the tile controls currently showing it and, for
 * reports, the document status and signer. Images are added through AddImage, which also groups
 * DICOM sources by series instance UID into DicomSeries objects that point back to this model.
 * Display text is built on demand in Title and DocumentStatusString. Callers refresh it through
 * UpdateTitle or by setting DocumentStatus, because AddImage raises no notifications. Dispose
 * releases every image source and every DICOM sub-series.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DraneRia.Images;
using DraneRia.Layout;
using DraneRia.Utils;
using DraneRia.DataAccess;

namespace DraneRia.ViewModels
{
    public class ImageSeriesModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// ParentSeries and Encounter default to null; most other values are fixed here and have
        /// private setters.
        /// </summary>
        public ImageSeriesModel(ImageSeriesType seriesType, string seriesUid, string seriesName, string modality, bool isHistorical, int[] procedureIds, bool isDocument, AddendumRequest addendumRequest, ImageSeriesModel parent = null, EncounterItemModel encounter = null)
        {
            SeriesType = seriesType;
            SeriesName = seriesName;
            SeriesUid = seriesUid;
            Modality = modality;
            IsDocument = isDocument;
            Images = new List<ImageElement>();
            ShownControls = new List<TileControl>();
            ParentSeries = parent;
            Encounter = encounter;
            IsHistorical = isHistorical;
            AddendumRequest = addendumRequest;
            ProcedureIds = procedureIds;
        }

        private ImageSource _thumbImage;
        public ImageSource Thumb
        {
            get
            {
                // Built lazily from the first image and cached until ClearThumb; an empty series
                // returns null.
                if (_thumbImage == null && Images.Count > 0)
                {
                    var source = Images[0].ImageSource.Image;

                    // Both axes use the smaller ratio, so the longer side becomes 150 pixels and
                    // the aspect ratio is kept. Example: a 600×300 image gives 0.25 and 0.5, so it
                    // is scaled by 0.25 to 150×75.
                    var scaleX = 150 / (double)source.Width;
                    var scaleY = 150 / (double)source.Height;

                    _thumbImage = new TransformedBitmap(source, new ScaleTransform(Math.Min(scaleX, scaleY), Math.Min(scaleX, scaleY)));
                }

                return _thumbImage;
            }
        }

        public void ClearThumb()
        {
            // Raises no change event, so the new thumbnail appears only when a binding next reads
            // Thumb.
            _thumbImage = null;
        }

        public List<TileControl> ShownControls { get; private set; }

        public bool IsSeriesShown
        {
            get
            {
                return ShownControls.Any();
            }
        }

        public bool Unviewed
        {
            get
            {
                // True while any image has not been viewed; an empty series counts as viewed.
                return Images.Any(t => !t.Viewed);
            }
        }

        public ImageSeriesModel ParentSeries { get; private set; }

        public EncounterItemModel Encounter { get; private set; }

        public void AddControl(TileControl control)
        {
            // A control is added only once, and the notification is raised only when it is
            // actually added.
            if (ShownControls.IndexOf(control) == -1)
            {
                ShownControls.Add(control);
                OnPropertyChanged("IsSeriesShown");
            }
        }

        public void RemoveControl(TileControl control)
        {
            ShownControls.Remove(control);
            // Notifies even when the control was not in the list.
            OnPropertyChanged("IsSeriesShown");
        }

        public void CheckViewed(TileControl current)
        {
            // Asks every other tile showing this series to repaint so that their viewed markers
            // update; the calling tile is skipped.
            foreach (var item in ShownControls)
            {
                if (item != current)
                    item.ImageScroll.InvalidateVisual();
            }
            OnPropertyChanged("Unviewed");
        }

        private DocumentStatus _documentStatus = DocumentStatus.Unknown;
        public DocumentStatus DocumentStatus
        {
            get 
            { 
                return _documentStatus;
            }
            set
            {
                if (_documentStatus != value)
                {
                    _documentStatus = value;
                    // The Title notification is raised because Title is the text that includes the
                    // status.
                    OnPropertyChanged("Title");
                }
            }
        }

        public bool IsLocked { get; set; }

        public string DocumentStatusString
        {
            get
            {
                switch (DocumentStatus)
                {
                    case DocumentStatus.Draft:
                        // Appends the radiologist's name only when one is set. Signed also adds
                        // the status time as day-month-year plus 12-hour time with AM/PM.
                        return "To Sign" + (Radiologist != null ? " for " + Radiologist.FirstName + " " + Radiologist.LastName : "");
                    case DocumentStatus.WillNotSign:
                        return "Will not Sign";
                    case DocumentStatus.Signed:
                        return "Signed" + (Radiologist != null ? " by " + Radiologist.FirstName + " " + Radiologist.LastName : "") + (StatusTime != null ? " on " + ((DateTime)StatusTime).ToString("d-MMM yyyy") + " at " + ((DateTime)StatusTime).ToString("hh:mmtt") : "");
                    case DocumentStatus.InProgress:
                        return "Draft" + (Radiologist != null ? " for " + Radiologist.FirstName + " " + Radiologist.LastName : "");
                    default:
                        return "";
                }
            }
        }

        public Nullable<DateTime> StatusTime { get; set; }

        public Staff Radiologist { get; set; }

        public long DocumentId { get; set; }

        public int[] ProcedureIds { get; private set; }

        public bool IsHistorical { get; private set; }

        public AddendumRequest AddendumRequest { get; private set; }

        public void ClearRequest()
        {
            AddendumRequest = null;
            OnPropertyChanged("AddendumRequest");
        }

        public String Title
        {
            get
            {
                // External DICOM: image count, then modality, then a new line and the series name,
                // with empty parts dropped. Example: 12 images, "CT", "Head" gives "12 CT\nHead".
                if (SeriesType == ImageSeriesType.ExternalDicom)
                {
                    return Images.Count + (String.IsNullOrEmpty(Modality) ? String.Empty : " " + Modality) + (String.IsNullOrEmpty(SeriesName) ? String.Empty : "\n" + SeriesName);
                }

                if (SeriesType == ImageSeriesType.FinalReport)
                {
                    // Final reports show the series name over the status. Draft and WillNotSign
                    // get readable text; any other status shows its enum name.
                    var result = SeriesName + "\n";
                    switch (DocumentStatus)
                    {
                        case DocumentStatus.Draft:
                            result += "To Sign";
                            break;
                        case DocumentStatus.WillNotSign:
                            result += "Will not Sign";
                            break;
                        default:
                            result += DocumentStatus.ToString();
                            break;
                    }

                    return result;
                }

                // Other types show the name plus " - count", except Xrd series and empty series,
                // which show the name alone. Example: "Chest - 3".
                return SeriesName + (SeriesType != ImageSeriesType.Xrd && Images != null && Images.Any() ? " - " + Images.Count : String.Empty);
            }
        }
        
        public String Modality { get; private set; }
        public String SeriesUid { get; private set; }
        public String SeriesName { get; private set; }
        public ImageSeriesType SeriesType { get; private set; }
        public List<ImageElement> Images { get; private set; }
        public Boolean IsDocument { get; private set; }
        public int LastShownImage { get; set; }

        public void AddImage(int index, ImageElement element)
        {
            // An index of -1 or below appends; any other index is passed to List.Insert.
            if (index > -1)
            {
                Images.Insert(index, element);
            }
            else
            {
                Images.Add(element);
            }
            var dicom = element.ImageSource as ViewerDicomSource;
            if (dicom != null)
            {
                // The DICOM grouping list is created on the first DICOM image, so it stays null
                // for series with no DICOM images.
                if (_dicomSeries == null)
                {
                    _dicomSeries = new List<DicomSeries>();
                }
                // Images are grouped by the DICOM series instance UID, so one model can hold
                // several DICOM series. Each source is linked to its group through ParentSeries.
                var res = _dicomSeries.FirstOrDefault(t => t.SeriesUid == dicom.Info.SeriesInstanceUid);
                if (res == null)
                {
                    res = new DicomSeries(dicom.Info.SeriesInstanceUid, this);
                    _dicomSeries.Add(res);
                }
                res.Items.Add(dicom);
                dicom.ParentSeries = res;
            }
        }


        private List<DicomSeries> _dicomSeries;

        public void Dispose()
        {
            foreach (ImageElement image in Images)
            {
                image.ImageSource.Dispose();
            }
            if (_dicomSeries != null)
            {
                foreach (var sr in _dicomSeries)
                {
                    sr.Dispose();
                }
            }
        }

        public void UpdateTitle()
        {
            // Lets callers refresh Title after changing Images or other values that raise no
            // events of their own.
            OnPropertyChanged("Title");
        }

        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(String propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
