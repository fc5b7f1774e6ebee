/*
 * Clears annotation graphics from a clicked tile and from the DICOM image source behind it. Apply
 * runs one predicate against the tile's own GraphTools list and then against the source's list.
 * Before removing anything from the source, it sets the source's save flag if any loaded
 * annotation is still there. The visibility refresh runs only when the source list actually lost
 * items.
 */
using System;
using System.ComponentModel;
using DraneRia.Images;
using System.Linq;

namespace DraneRia.Layout
{
    public class DeleteAllAnnotationsTool : ClickTool, INotifyPropertyChanged
    {
        /// <summary>
        /// Annotations always match; measurements match too, but only while the global
        /// GraphTool.MeasurementAsAnnotation switch is on.
        /// </summary>
        readonly Predicate<GraphTool> _removeToolCondition = tool =>
        {
            bool validAnnotation = tool.ToolType == ToolType.Annotations;
            bool validMeasurement = GraphTool.MeasurementAsAnnotation && tool.ToolType == ToolType.Measurement;
            return validAnnotation || validMeasurement;
        };

        public override void Apply(TileItem tileItem)
        {
            if (tileItem != null && tileItem.Image != null)
            {
                ViewerDicomSource dicomSource = tileItem.Image.ImageSource as ViewerDicomSource;
                if (dicomSource != null)
                {
                    if (tileItem.GraphTools != null)
                    {
                        tileItem.GraphTools.RemoveAll(_removeToolCondition);
                    }

                    // This runs before the RemoveAll below, because the loaded annotations can no
                    // longer be found once they are removed. The || keeps a flag that is already
                    // true.
                    dicomSource.GraphToolNeedSave = dicomSource.GraphToolNeedSave ||
                                                    dicomSource.GraphTools.Any(t =>
                                                        t.ToolType == ToolType.Annotations && t.IsLoaded);
                    // Only removals from the source count here, so clearing the tile's list alone
                    // does not trigger the refresh.
                    int removedCount = dicomSource.GraphTools.RemoveAll(_removeToolCondition);
                    if (removedCount > 0)
                        AppManager.Instance.AnnotationsVisibleUpdate(dicomSource);
                }
            }
        }

        public override ShortCutOperation Operation
        {
            get { return ShortCutOperation.DeleteAllAnnotations; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
