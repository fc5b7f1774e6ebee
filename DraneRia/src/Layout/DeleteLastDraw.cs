/*
 * Removes the newest graphic from an image source, taken as the last element of the source's
 * GraphTools list, then refreshes annotation visibility. The source is marked as needing a save
 * only when the removed graphic was loaded, counts as an annotation, and the tile's series has an
 * encounter with at least one storage.
 */
using DraneRia.Images;
using System.Linq;

namespace DraneRia.Layout
{
    public class DeleteLastDraw: ClickTool
    {
        public override void Apply(TileItem tileItem)
        {
            if (tileItem == null || tileItem.Image == null)
            {
                return;
            }

            ViewerDicomSource dicomSource = tileItem.Image.ImageSource as ViewerDicomSource;
            if (dicomSource == null)
            {
                return;
            }

            // An empty list gives -1, so the whole removal is skipped.
            int lastIndex = dicomSource.GraphTools.Count - 1;
            if (lastIndex >= 0)
            {
                GraphTool graphTool = (tileItem.Image.ImageSource as ViewerDicomSource).GraphTools[lastIndex];
                
                (tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.RemoveAt(lastIndex);
                // A measurement counts here only while MeasurementAsAnnotation is on.
                if (GraphTool.MeasurementAsAnnotation || graphTool.ToolType == ToolType.Annotations)
                {
                    if (tileItem.TileControl.Series.Encounter != null &&
                        tileItem.TileControl.Series.Encounter.Storages != null
                        && tileItem.TileControl.Series.Encounter.Storages.Any())
                    {
                        // |= keeps a true flag, and graphics that were never loaded do not set it.
                        dicomSource.GraphToolNeedSave |= graphTool.IsLoaded;
                    }
                }
                // This runs after every removal, including ones that did not change the save flag.
                AppManager.Instance.AnnotationsVisibleUpdate(dicomSource);
            }
        }

        public override ShortCutOperation Operation
        {
            get { return ShortCutOperation.DeleteLastDraw; }
        }
    }
}
