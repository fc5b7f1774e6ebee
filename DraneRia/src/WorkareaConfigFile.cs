/*
 * Captures a workarea window's layout as plain objects for XmlSerializer. The WorkspaceConfig
 * constructor reads the window's grid size, thumbnail panel position, panel toggles, list width,
 * toolbar placement and tile sizes, building one ToolBarConfig per toolbar and one WorkItemConfig
 * per tile. WorkAreaConfig holds a list of these, and the parameterless constructors let the
 * serializer create objects to fill.
 */
using DraneRia.Forms;
using DraneRia.Layout;
using DraneRia.Layout.Elements;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Xml.Serialization;
using static DraneRia.Forms.WorkareaWindow;

namespace DraneRia
{
    [Serializable]
    public class WorkspaceConfig
    {
        [XmlAttribute]
        public int Index;
        public Dimension Dim;
        public ThumbPanelPosition ThumbPos;
        public int Bars;
        public double ListWidth;  
        public List<WorkItemConfig> WorkItemConfigs;
        public List<ToolBarConfig> ToolPanels;
        public bool ToolBarLocked = true;

        public WorkspaceConfig(WorkareaWindow workspace)
        {
            Index = workspace.WorkSpaceIndex;
            Dim = new Dimension(workspace.TileScreen.Cols, workspace.TileScreen.Rows);
            ThumbPos = workspace.ThumbPanelPosLeft.IsChecked ? ThumbPanelPosition.left :
                workspace.ThumbPanelPosRight.IsChecked ? ThumbPanelPosition.right : ThumbPanelPosition.off;
            // Bars is a flag sum: toolbar 2, main panel 4, navigator 8. For example, toolbar and
            // navigator checked gives 10.
            Bars = (workspace.ToolbarItem.IsChecked ? 2 : 0) +
                (workspace.MainPanelItem.IsChecked ? 4 : 0) +
                (workspace.HangingProtocolNavigator.IsChecked ? 8 : 0);
            ToolBarLocked = workspace.ToolsBar.IsLocked;            
            ToolPanels = new List<ToolBarConfig>();
            // idx records each toolbar's position in ToolBars order, separate from its Band and
            // BandIndex.
            int idx = 0;
            foreach (ToolBar toolBar in workspace.ToolsBar.ToolBars)
            {                  
                ToolPanels.Add(new ToolBarConfig(idx, toolBar));
                idx++;
            }
            // When the thumbnail panel is off, the width comes from the panel's Tag, which must
            // hold a boxed double or the cast throws.
            if (ThumbPos == ThumbPanelPosition.off)
            {
                ListWidth = (double)workspace.EncounterPanel.Tag;
            } else
            {
                ListWidth = workspace.EncounterPanel.ActualWidth;
            }          
            // Capacity is preset to the tile count. Every item must be a TileControl, or the
            // foreach cast throws.
            WorkItemConfigs = new List<WorkItemConfig>(workspace.TileScreen.Items.Count);
            foreach (TileControl control in workspace.TileScreen.Items)
            {
                WorkItemConfigs.Add(new WorkItemConfig(control));
            }
        }
        public WorkspaceConfig()
        {
            // 15 includes the 2, 4 and 8 flags, so a fresh config shows all three panels.
            Bars = 15;
            ListWidth = 200.0;
        }
    }

    [Serializable]
    public class WorkItemConfig
    {
        public Dimension Dim;

        public WorkItemConfig(TileControl control)
        {
            Dim = new Dimension(control.Cols, control.Rows);
        }
        public WorkItemConfig()
        {
        }
    }

    [Serializable]
    public class ToolBarConfig
    {
        public int Band;
        public int BandIndex;
        public int Index;
        public bool Visible;
        public int Width;
        public ToolBarConfig(int idx, ToolBar toolBar)
        {
            Band = toolBar.Band;
            Index = idx;
            BandIndex = toolBar.BandIndex;
            Visible = toolBar.Visibility == System.Windows.Visibility.Visible;
            // An unset (NaN) or negative width is stored as 0, and fractions are truncated, so
            // 120.7 becomes 120.
            Width = double.IsNaN(toolBar.Width) || toolBar.Width < 0 ? 0: (int)toolBar.Width;
        }

        public ToolBarConfig()
        {
        }
    }

    [Serializable]
    public class WorkAreaConfig : List<WorkspaceConfig>
    {
        public WorkAreaConfig() : base()
        {
        }
    }
}
