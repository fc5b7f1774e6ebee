/*
 * Context menu that deletes one graph tool from the image shown in a tile. ShowMenu stores the
 * tool, labels the Delete item with the tool's name and opens at the tile, and DeleteClick removes
 * that tool from the image source's GraphTools.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneRia.Images;
using DraneRia.Layout;

namespace DraneRia.Layout
{
    public partial class GraphToolContextMenu : ContextMenu
    {
        private GraphTool _graphTool;

        public GraphToolContextMenu() : base()
        {
            InitializeComponent();
        }

        private void DeleteClick(object sender, RoutedEventArgs e)
        {
            var item = this.PlacementTarget as TileItem;
            if (item != null && item.Image != null && item.Image.ImageSource is ViewerDicomSource)
            {
                if((item.Image.ImageSource as ViewerDicomSource).GraphTools.Remove(this._graphTool))
                {
                    // The source is marked for saving only for annotations, or for any tool while
                    // measurements count as annotations, and only on an encounter with storages.
                    // The |= keeps a save that is already pending and adds one only when the
                    // removed tool was loaded.
                    if (GraphTool.MeasurementAsAnnotation || this._graphTool.ToolType == ToolType.Annotations)
                    {
                        if (item.TileControl.Series.Encounter != null && item.TileControl.Series.Encounter.Storages != null &&
                            item.TileControl.Series.Encounter.Storages.Any())
                            (item.Image.ImageSource as ViewerDicomSource).GraphToolNeedSave |= this._graphTool.IsLoaded;
                    }
                    AppManager.Instance.AnnotationsVisibleUpdate(item.Image.ImageSource);
                }
            }
        }

        public void ShowMenu(TileItem tileItem, GraphTool graphTool)
        {
            this._graphTool = graphTool;
            this.DeleteItem.Header = "Delete \"" + graphTool.Name + "\"";
            this.PlacementTarget = tileItem;
            this.IsOpen = true;
        }
    }
}
