/*
 * Clears every measurement graphic from a clicked tile and from its DICOM image source, in the
 * same order as the delete-all-annotations tool. Tile-level graphics are removed first, then the
 * save flag is updated from the source list, and last the source list is emptied of measurements.
 * IsActive is a bindable flag that raises PropertyChanged only when its value changes.
 */
using System.Windows;
using DraneRia.Images;
using System.ComponentModel;
using System.Linq;

namespace DraneRia.Layout
{
    public class DeleteAllMeasurementsTool: ClickTool, INotifyPropertyChanged
    {
        private bool _isActive;
        public override void Apply(TileItem tileItem)
        {
            if (tileItem != null && tileItem.Image != null)
            {
                ViewerDicomSource dicomSource = tileItem.Image.ImageSource as ViewerDicomSource;
                if (dicomSource!=null)
                {
                    if (tileItem.GraphTools != null)
                    {
                        // Measurements match here whatever the MeasurementAsAnnotation switch is
                        // set to.
                        tileItem.GraphTools.RemoveAll(t => t.ToolType == ToolType.Measurement);
                    }
                    // This is checked before the source's RemoveAll so that loaded measurements
                    // are still present; an existing true flag stays true.
                    dicomSource.GraphToolNeedSave = dicomSource.GraphToolNeedSave ||
                                                    dicomSource.GraphTools.Any(
                                                        t => t.ToolType == ToolType.Measurement && t.IsLoaded);
                    // The refresh is skipped when the source held no measurements.
                    int removedCount = dicomSource.GraphTools.RemoveAll(t => t.ToolType == ToolType.Measurement);
                    if (removedCount > 0)
                        AppManager.Instance.AnnotationsVisibleUpdate(dicomSource);
                }
            }
        }

        public override ShortCutOperation Operation
        {
            get { return ShortCutOperation.DeleteAllMeasurements; }
        }
        public bool IsActive
        {
            get { return _isActive; }
            // An assignment that does not change the value raises no notification.
            set { if (_isActive!=value)
                {
                    _isActive = value;
                    OnPropertyChanged("IsActive");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
