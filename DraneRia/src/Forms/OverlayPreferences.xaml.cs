/*
 * Shows the current OverlayConfig.Settings in text boxes, check boxes and two grids of LineRow
 * copies, so edits stay in the form. OK commits pending grid edits and builds a new
 * OverlaySettings from the controls. Blank or invalid numbers and a blank font name fall back to
 * the old values. The new settings replace the old ones and are saved. Then every tile that has an
 * image, in every workspace, rebuilds and redraws its overlays.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using DraneRia.Layout;
using DraneRia.Layout.Elements;
using DraneRia.ViewModels;

namespace DraneRia.Forms
{
    /// <summary>
    /// Edits the overlay settings (Overlays.cfg): font, colours, lines on screen, grouping, history
    /// marks and the left and right text lines. OK applies them to every tile and saves them.
    /// </summary>
    public partial class OverlayPreferences
    {
        /// <summary>
        /// An overlay line as a grid row (OverlayLine holds fields, which WPF cannot bind).
        /// </summary>
        public class LineRow
        {
            public int Line { get; set; }
            public string Fields { get; set; }
            public bool LateralityOnly { get; set; }
        }

        /// <summary>
        /// The grids' ItemsSource; cell edits and added rows land here, and OkClick reads them
        /// back.
        /// </summary>
        private readonly ObservableCollection<LineRow> _left;
        private readonly ObservableCollection<LineRow> _right;

        public OverlayPreferences()
        {
            InitializeComponent();
            var settings = AppManager.Instance.OverlayConfig.Settings;
            FontNameText.Text = settings.FontName;
            FontSizeText.Text = settings.FontSize.ToString();
            LineCountText.Text = settings.LineCount.ToString();
            MaxTextHeightText.Text = settings.MaxTextHeight.ToString();
            ColorText.Text = settings.Color;
            PositionColorText.Text = settings.PositionColor;
            InfoColorText.Text = settings.InfoColor;
            YearColorText.Text = settings.YearColor;
            GroupModalityText.Text = settings.GroupModality;
            AutoGroupCheck.IsChecked = settings.AutoGroup;
            LeftLateralityText.Text = settings.LeftAlignLaterality;
            RightLateralityText.Text = settings.RightAlignLaterality;
            // HistoryView is a set of flags, and each box shows one bit; for example, Border|Year
            // checks the first and third boxes.
            HistoryBorderCheck.IsChecked = settings.HistoryView.HasFlag(HistoryViewConfigType.Border);
            HistoryInverseCheck.IsChecked = settings.HistoryView.HasFlag(HistoryViewConfigType.Inverse);
            HistoryYearCheck.IsChecked = settings.HistoryView.HasFlag(HistoryViewConfigType.Year);
            // New rows are built, so grid edits do not touch settings.Left or settings.Right
            // before OK.
            _left = new ObservableCollection<LineRow>(settings.Left.Select(ToRow));
            _right = new ObservableCollection<LineRow>(settings.Right.Select(ToRow));
            LeftGrid.ItemsSource = _left;
            RightGrid.ItemsSource = _right;
        }

        private static LineRow ToRow(OverlayLine line)
        {
            return new LineRow { Line = line.Line, Fields = line.Fields, LateralityOnly = line.LateralityOnly };
        }

        private static OverlayLine[] ToLines(ObservableCollection<LineRow> rows)
        {
            // Rows with null or empty Fields are dropped, so a blank row added in the grid is not
            // saved. Line values are kept as typed, without sorting or renumbering.
            return rows.Where(t => !string.IsNullOrEmpty(t.Fields)).Select(t => new OverlayLine { Line = t.Line, Fields = t.Fields, LateralityOnly = t.LateralityOnly }).ToArray();
        }

        /// <summary>
        /// A number that does not parse keeps its old value.
        /// </summary>
        private static int ReadInt(string text, int value)
        {
            int result;
            // Only a positive integer is accepted; surrounding spaces are allowed. For example, "
            // 14 " gives 14, while "0", "-3" and "abc" keep the old value.
            return int.TryParse(text, out result) && result > 0 ? result : value;
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            // Commits a cell or row still in edit mode, so its text reaches the LineRow before
            // ToLines reads it.
            LeftGrid.CommitEdit();
            RightGrid.CommitEdit();
            var old = AppManager.Instance.OverlayConfig.Settings;
            // Colours, grouping and laterality are taken trimmed as typed, even if empty; only the
            // font name and the three numbers fall back to the old values.
            var settings = new OverlaySettings
            {
                FontName = string.IsNullOrWhiteSpace(FontNameText.Text) ? old.FontName : FontNameText.Text.Trim(),
                FontSize = ReadInt(FontSizeText.Text, old.FontSize),
                LineCount = ReadInt(LineCountText.Text, old.LineCount),
                MaxTextHeight = ReadInt(MaxTextHeightText.Text, old.MaxTextHeight),
                Color = ColorText.Text.Trim(),
                PositionColor = PositionColorText.Text.Trim(),
                InfoColor = InfoColorText.Text.Trim(),
                YearColor = YearColorText.Text.Trim(),
                GroupModality = GroupModalityText.Text.Trim(),
                AutoGroup = AutoGroupCheck.IsChecked == true,
                LeftAlignLaterality = LeftLateralityText.Text.Trim(),
                RightAlignLaterality = RightLateralityText.Text.Trim(),
                HistoryView = (HistoryBorderCheck.IsChecked == true ? HistoryViewConfigType.Border : HistoryViewConfigType.None)
                    | (HistoryInverseCheck.IsChecked == true ? HistoryViewConfigType.Inverse : HistoryViewConfigType.None)
                    | (HistoryYearCheck.IsChecked == true ? HistoryViewConfigType.Year : HistoryViewConfigType.None),
                Left = ToLines(_left),
                Right = ToLines(_right)
            };
            // Init runs before the settings are published, so nothing that reads
            // OverlayConfig.Settings sees them uninitialized.
            settings.Init();
            AppManager.Instance.OverlayConfig.Settings = settings;
            AppManager.Instance.OverlayConfig.Save();
            // Walks every workspace, then each tile screen item, then each tile in it.
            foreach (var workspace in AppManager.Instance.Workspaces)
            {
                foreach (var control in workspace.TileScreen.Items)
                {
                    foreach (var tile in control.Items)
                    {
                        // Tiles without an image are skipped.
                        if (tile.Image != null)
                        {
                            // Overlays are rebuilt from the new settings first, then every layer
                            // is redrawn to show them.
                            tile.Image.InitOverlays();
                            tile.Draw(TileHostLayer.All);
                        }
                    }
                }
            }
            // Setting DialogResult closes the dialog when it was shown with ShowDialog.
            DialogResult = true;
        }
    }
}
