/*
 * Holds the editor window for hanging protocols and its helpers. GridHelpers adds the RowCount and
 * ColumnCount attached properties. Setting either one rebuilds a grid of equal star-sized cells
 * and fills each cell with a Label. Each Label is linked both ways to a HangingProtocolLayout of
 * the HangingProtocolSpace in the grid's DataContext. ProtocolHistoryStudySteps and
 * ProtocolFusionList build, once, the lists that fill the study-step combo and the fusion menu.
 * HangingProtocolsDialog edits the tool's shared HangingProtocols collection in place. Clicking a
 * tile label sets the protocol's CurrentLayout, which the series, fusion and formula handlers then
 * act on.
 */
namespace DraneRia.Forms
{
    using System.Collections.Generic;
    using DraneRia.Images;
    using DraneRia.Layout;
    using DraneRia.ViewModels;
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Controls;
    using System.ComponentModel;
    using System.Xml.Serialization;
    using Forms;
    public class GridHelpers
    {
        /// <summary>
        /// The default of -1 marks the property as unset. The change callback ignores negative
        /// values, so only a real count rebuilds the grid.
        /// </summary>
        public static readonly DependencyProperty RowCountProperty =
        DependencyProperty.RegisterAttached("RowCount", typeof(int), typeof(GridHelpers), new PropertyMetadata(-1, RowCountChanged));

        public static int GetRowCount(DependencyObject obj)
        {
            return (int)obj.GetValue(RowCountProperty);
        }

        public static void SetRowCount(DependencyObject obj, int value)
        {
            obj.SetValue(RowCountProperty, value);
        }

        /// <summary>
        /// Ignores non-Grid targets and negative values. 0 clears all rows, and 3 gives three equal
        /// rows. The cells are then refilled from the current row and column definitions.
        /// </summary>
        public static void RowCountChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (!(obj is Grid) || (int)e.NewValue < 0)
                return;

            Grid grid = (Grid)obj;
            grid.RowDefinitions.Clear();
            for (int i = 0; i < (int)e.NewValue; i++)
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            FillDimension(grid);
        }

        public static readonly DependencyProperty ColumnCountProperty =
        DependencyProperty.RegisterAttached("ColumnCount", typeof(int), typeof(GridHelpers), new PropertyMetadata(-1, ColumnCountChanged));

        public static int GetColumnCount(DependencyObject obj)
        {
            return (int)obj.GetValue(ColumnCountProperty);
        }

        public static void SetColumnCount(DependencyObject obj, int value)
        {
            obj.SetValue(ColumnCountProperty, value);
        }

        /// <summary>
        /// Same as RowCountChanged, for columns. Setting both properties rebuilds the cells twice,
        /// once per property.
        /// </summary>
        public static void ColumnCountChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (!(obj is Grid) || (int)e.NewValue < 0)
                return;

            Grid grid = (Grid)obj;
            grid.ColumnDefinitions.Clear();
            for (int i = 0; i < (int)e.NewValue; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            FillDimension(grid);
        }

        /// <summary>
        /// Expects the grid to sit in a window that has a DimensionThumbStyle resource, and to have
        /// a HangingProtocolSpace as DataContext. It takes the cell counts from the grid's
        /// definitions, not from the space.
        /// </summary>
        private static void FillDimension(Grid grid)
        {
            grid.Children.Clear();
            int col, row;
            Style style = (Style)Window.GetWindow(grid).FindResource("DimensionThumbStyle");
            HangingProtocolSpace space = grid.DataContext as HangingProtocolSpace;
            for (row = 0; row < grid.RowDefinitions.Count; row++)
            {
                for (col = 0; col < grid.ColumnDefinitions.Count; col++)
                {
                    Label label = new Label();
                    label.Style = style;
                    Grid.SetRow(label, row);
                    Grid.SetColumn(label, col);
                    // Reuses the layout already stored for this cell or creates and adds one. The
                    // lambda runs right away, so it sees the current col and row.
                    HangingProtocolLayout layout = space.Layouts.FirstOrDefault(l => l.Col == col && l.Row == row);
                    if (layout == null)
                    {
                        layout = new HangingProtocolLayout { Col = col, Row = row };
                        space.Layouts.Add(layout);
                    }
                    // The two-way link between layout and label lets SeriesClick rewrite the
                    // caption and lets TileSelect find the layout.
                    layout.Element = label;
                    label.Tag = layout;
                    // The caption is series columns by rows; SeriesCols 2 and SeriesRows 1 show
                    // "2x1".
                    label.Content = layout.SeriesCols.ToString() + "x" + layout.SeriesRows.ToString();
                    grid.Children.Add(label);
                }
            }

            // Leftover layouts, such as 9 after a space goes from 3x3 to 2x2, make the count
            // differ from Cols*Rows (4). The collection is then rebuilt column by column with one
            // layout per cell, keeping matches and creating the rest. Layouts outside the new
            // bounds are dropped.
            if (space.Layouts.Count != space.Cols * space.Rows)
            {
                // Full filling
                ObservableCollection<HangingProtocolLayout> layouts = new ObservableCollection<HangingProtocolLayout>();
                for (col = 0; col < space.Cols; col++)
                {
                    for (row = 0; row < space.Rows; row++)
                        layouts.Add(space.Layouts.FirstOrDefault(t => t.Col == col && t.Row == row) ?? new HangingProtocolLayout { Col = col, Row = row });
                }
                space.Layouts = layouts;
            }
        }
    }

    /// <summary>
    /// Built on the first call and reused after that. Keys 0 to 3 are the study-step values and the
    /// strings are their display names.
    /// </summary>
    public static class ProtocolHistoryStudySteps
    {
        private static Dictionary<int, string> List;

        public static Dictionary<int, string> GetList()
        {
            if (List == null)
            {
                List = new Dictionary<int, string>{
                    {0, "Current"},
                    {1, "Prior 1"},
                    {2, "Prior 2"},
                    {3, "Prior 3" }
                };
            }
            return List;
        }
    }

    /// <summary>
    /// Built on first use as a copy of FusionItem.List with NoFusionItem put first. Adding the
    /// extra item does not change FusionItem.List itself.
    /// </summary>
    public static class ProtocolFusionList
    {
        private static List<FusionItem> List;

        public static List<FusionItem> GetList()
        {
            if (List == null)
            {
                List = FusionItem.List.ToList();
                List.Insert(0, FusionItem.NoFusionItem);
            }
            return List;
        }
    }

    /// <summary>
    /// Interaction logic for HangingProtocolsDialog.xaml
    /// </summary>
    public partial class HangingProtocolsDialog : Zalvovel.Theme.Controls.ZalvovelWindow
    {
        /// <summary>
        /// The list is bound straight to the tool's collection, so add, delete, copy and move act
        /// on the live protocols.
        /// </summary>
        public HangingProtocolsDialog()
        {
            InitializeComponent();
            ItemsListBox.ItemsSource = AppManager.Instance.ToolManager.HangingProtocolTool.HangingProtocols;
            StudyStepCombo.ItemsSource = ProtocolHistoryStudySteps.GetList();
            // The series kinds HangingProtocolTool fills a tile with; None (-1) leaves it empty.
            TypeCombo.ItemsSource = new Dictionary<int, string> { { -1, "None" }, { 0, "Images" }, { 1, "Structured Report" }, { 2, "Final Report" }, { 3, "PDF" }, { 4, "Document" } };
            FusionMenu.ItemsSource = ProtocolFusionList.GetList();
        }

        private void InitContextMenu(object sender, EventArgs e)
        {
            AppManager.Instance.InitContextMenu(sender as System.Windows.Controls.Primitives.ToggleButton);
        }

        /// <summary>
        /// Runs on every selection change. It does nothing when the selection becomes empty.
        /// </summary>
        private void SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (ItemsListBox.SelectedItem != null)
                ((HangingProtocol)ItemsListBox.SelectedItem).CurrentLayout = null; // To refresh CurrentLayout
        }

        /// <summary>
        /// Only closes the dialog with a true result; the protocol edits were already applied to
        /// the shared collection.
        /// </summary>
        private void SaveClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        /// <summary>
        /// Needs a selection and a Yes answer.
        /// </summary>
        private void DeleteClick(object sender, RoutedEventArgs e)
        {
            if (ItemsListBox.SelectedIndex < 0 || MessageDialogs.Show(this, "Do you want to delete selected Hanging Protocol?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            int index = ItemsListBox.SelectedIndex;
            AppManager.Instance.ToolManager.HangingProtocolTool.HangingProtocols.RemoveAt(ItemsListBox.SelectedIndex);
            // The remaining count is never below the removed index, so the selection moves to the
            // previous item. Deleting item 2 selects item 1, and deleting item 0 leaves no
            // selection.
            ItemsListBox.SelectedIndex = index - (ItemsListBox.Items.Count >= index ? 1 : 0);
        }

        /// <summary>
        /// The name uses the current count, so with 3 protocols it is "Hanging Protocol 3".
        /// Modality and description come from the first procedure of the current study, if there is
        /// one.
        /// </summary>
        private void AddClick(object sender, RoutedEventArgs e)
        {
            HangingProtocol protocol = new HangingProtocol { Name = "Hanging Protocol " + ItemsListBox.Items.Count.ToString() };
            if (AppManager.Instance.MainViewerModel.Current != null && AppManager.Instance.MainViewerModel.Current.Encounter.Procedures.Any())
            {
                EncounterProcedureModel proc = AppManager.Instance.MainViewerModel.Current.Encounter.Procedures.FirstOrDefault();
                protocol.Modality = proc.Modality.ToUpper();
                if (proc.Service != null)
                {
                    int pos = proc.Service.IndexOf(' ');
                    // Keeps the service text up to its first space, so "CHEST PA" becomes "CHEST".
                    // Text with no space, or with a leading space, is kept whole.
                    protocol.Description = pos > 0 ? proc.Service.Substring(0, pos) : proc.Service;
                }
            }
            protocol.CheckSpaces();
            AppManager.Instance.ToolManager.HangingProtocolTool.HangingProtocols.Add(protocol);
            ItemsListBox.SelectedItem = protocol;
        }

        private void MoveDownClick(object sender, RoutedEventArgs e)
        {
            int index = ItemsListBox.SelectedIndex;
            // Moves only when a next item exists; the last item stays where it is.
            if (index > -1 && (index + 1) < AppManager.Instance.ToolManager.HangingProtocolTool.HangingProtocols.Count)
                AppManager.Instance.ToolManager.HangingProtocolTool.HangingProtocols.Move(index, index + 1);
        }

        private void MoveUpClick(object sender, RoutedEventArgs e)
        {
            int index = ItemsListBox.SelectedIndex;
            if (index > 0)
                AppManager.Instance.ToolManager.HangingProtocolTool.HangingProtocols.Move(index, index - 1);
        }

        /// <summary>
        /// Handler for a split picker. It sets the space's grid to the chosen number of rows and
        /// columns.
        /// </summary>
        private void SplitClick(object sender, int col, int row)
        {
            ((sender as SplitPopup).DataContext as HangingProtocolSpace).Rows = row;
            ((sender as SplitPopup).DataContext as HangingProtocolSpace).Cols = col;
        }

        /// <summary>
        /// Applies the chosen series grid to the protocol's current tile. It writes the caption
        /// onto the linked label in the same "cols x rows" form as FillDimension.
        /// </summary>
        private void SeriesClick(object sender, int col, int row)
        {
            HangingProtocolSpace space = (sender as FrameworkElement).DataContext as HangingProtocolSpace;
            if (space.Protocol.CurrentLayout != null)
            {
                space.Protocol.CurrentLayout.SeriesRows = row;
                space.Protocol.CurrentLayout.SeriesCols = col;
                space.Protocol.CurrentLayout.Element.Content = col.ToString() + "x" + row.ToString();
            }
        }

        private void TileSelect(object sender, MouseButtonEventArgs e)
        {
            // The Tag set in FillDimension gives the tile's layout. The DataContext inherited from
            // the grid gives the space and its protocol.
            if (sender is Label)
                ((sender as Label).DataContext as HangingProtocolSpace).Protocol.CurrentLayout = (sender as Label).Tag as HangingProtocolLayout;
        }

        private void PresetsClick(object sender, RoutedEventArgs e)
        {
            HangingProtocolLayout layout = (sender as Control).DataContext as HangingProtocolLayout;
            if (layout != null)
            {
                // The presets dialog edits the tile's Preset object directly.
                HangingProtocolPresets dialog = new HangingProtocolPresets { DataContext = layout.Preset, Owner = this };
                AppManager.Instance.SetToolWindows(false, true);
                dialog.ShowDialog();
                AppManager.Instance.SetToolWindows(false, true);
            }
        }

        /// <summary>
        /// Builds a new protocol, space by space and layout by layout, field by field; any property
        /// not listed, such as Element, is not carried over. The copy keeps the same name. Preset
        /// values are assigned onto the new layout's existing Preset object, so a new layout must
        /// come with one.
        /// </summary>
        private void CopyClick(object sender, RoutedEventArgs e)
        {
            if (ItemsListBox.SelectedItem != null)
            {
                HangingProtocol protocol = ItemsListBox.SelectedItem as HangingProtocol;
                HangingProtocol newProtocol = new HangingProtocol { Name = protocol.Name, Modality = protocol.Modality, Description = protocol.Description, HistoryParam = protocol.HistoryParam };
                foreach (HangingProtocolSpace prevSpace in protocol.WorkSpaces)
                {
                    HangingProtocolSpace space = new HangingProtocolSpace { Cols = prevSpace.Cols, Rows = prevSpace.Rows, Protocol = newProtocol };
                    foreach (HangingProtocolLayout prevLayout in prevSpace.Layouts)
                    {
                        HangingProtocolLayout layout = new HangingProtocolLayout
                        {
                            Col = prevLayout.Col,
                            ImageNumber = prevLayout.ImageNumber,
                            DicomModality = prevLayout.DicomModality,
                            FusionLut = prevLayout.FusionLut,
                            FusionWeight = prevLayout.FusionWeight,
                            FusionMax = prevLayout.FusionMax,
                            SeriesDescription = prevLayout.SeriesDescription,
                            StudyDescription = prevLayout.StudyDescription,
                            Formula = prevLayout.Formula,
                            Laterality = prevLayout.Laterality,
                            Row = prevLayout.Row,
                            SeriesCols = prevLayout.SeriesCols,
                            SeriesRows = prevLayout.SeriesRows,
                            StudyStep = prevLayout.StudyStep,
                            Type = prevLayout.Type,
                            ViewPosition = prevLayout.ViewPosition,
                            ViewName = prevLayout.ViewName,
                            StageName = prevLayout.StageName,
                            UseQuadrantZoom = prevLayout.UseQuadrantZoom,
                            UseCine = prevLayout.UseCine,
                            EnablePresets = prevLayout.EnablePresets,
                            Reconstruction = prevLayout.Reconstruction
                        };
                        layout.Preset.Brightness = prevLayout.Preset.Brightness;
                        layout.Preset.Contrast = prevLayout.Preset.Contrast;
                        layout.Preset.FlipHorizontal = prevLayout.Preset.FlipHorizontal;
                        layout.Preset.FlipVertical = prevLayout.Preset.FlipVertical;
                        layout.Preset.HorizontalAlign = prevLayout.Preset.HorizontalAlign;
                        layout.Preset.IsInvert = prevLayout.Preset.IsInvert;
                        layout.Preset.Rotate = prevLayout.Preset.Rotate;
                        layout.Preset.ShowOverlays = prevLayout.Preset.ShowOverlays;
                        layout.Preset.VerticalAlign = prevLayout.Preset.VerticalAlign;
                        layout.Preset.ApplyWindowLevel = prevLayout.Preset.ApplyWindowLevel;
                        layout.Preset.WLCenter = prevLayout.Preset.WLCenter;
                        layout.Preset.WLWidth = prevLayout.Preset.WLWidth;
                        layout.Preset.ZoomKind = prevLayout.Preset.ZoomKind;
                        space.Layouts.Add(layout);
                    }
                    newProtocol.AddSpace(space);
                }
                // Inserting at SelectedIndex + 1 puts the copy right below the original, and then
                // selects it.
                AppManager.Instance.ToolManager.HangingProtocolTool.HangingProtocols.Insert(ItemsListBox.SelectedIndex + 1, newProtocol);
                ItemsListBox.SelectedItem = newProtocol;
            }
        }

        /// <summary>
        /// Fills only the empty match fields of the clicked tile's layout. The values come from the
        /// dataset shown in the viewer's selected tile.
        /// </summary>
        private void DicomType_Click(object sender, RoutedEventArgs e)
        {
            TileItem tile = AppManager.Instance.SelectedItem;
            if (tile != null && tile.Image != null)
            {
                if (tile.Image.ImageSource is ViewerDatasetSource source)
                {
                    HangingProtocolLayout layout = (sender as FrameworkElement).DataContext as HangingProtocolLayout;
                    if (layout != null)
                    {
                        if(string.IsNullOrEmpty(layout.DicomModality))
                            layout.DicomModality = source.Info.Modality;
                        if(string.IsNullOrEmpty(layout.SeriesDescription))
                            layout.SeriesDescription = source.Info.SeriesDescription;
                        if (string.IsNullOrEmpty(layout.StudyDescription))
                            layout.StudyDescription = source.Info.StudyDescription;
                        // View position and laterality are copied as a pair, and only when both
                        // are empty, so a half-filled pair is never mixed with values from another
                        // image. The same holds for view name and stage name.
                        if (string.IsNullOrEmpty(layout.ViewPosition) && string.IsNullOrEmpty(layout.Laterality))
                        {
                            layout.ViewPosition = source.Info.ViewPosition;
                            layout.Laterality = source.Info.Laterality;
                        }

                        if (string.IsNullOrEmpty(layout.ViewName) && string.IsNullOrEmpty(layout.StageName))
                        {
                            layout.ViewName = source.Info.ViewName;
                            layout.StageName = source.Info.StageName;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the fusion LUT on the protocol's current layout, not on a layout taken from the
        /// sender. The kind comes from the menu item's FusionItem.
        /// </summary>
        private void FusionClick(object sender, RoutedEventArgs e)
        {
            if (ItemsListBox.SelectedItem != null)
            {
                HangingProtocolLayout layout = (ItemsListBox.SelectedItem as HangingProtocol).CurrentLayout;
                if (layout != null)
                {
                    FusionItem fitem = (sender as FrameworkElement).DataContext as FusionItem;
                    if (fitem != null)
                        layout.FusionLut = fitem.Kind;
                }
            }
        }

        private void FormulaHelpClick(object sender, RoutedEventArgs e)
        {
            // Looks for the formula TextBox among the children of the button's parent and passes
            // it to the help window.
            FormulaDialog.ShowInfo(Utils.InternalUtils.FindChild<TextBox>((sender as FrameworkElement).Parent), this);
        }

        private void FormulaCheckClick(object sender, RoutedEventArgs e)
        {
            // Checks the formula of the tile currently selected in the selected protocol.
            HangingProtocolLayout layout = (ItemsListBox.SelectedItem as HangingProtocol).CurrentLayout;
            if (layout != null)
                FormulaDialog.CheckFormula(layout.Formula, this);
        }
    }
}
