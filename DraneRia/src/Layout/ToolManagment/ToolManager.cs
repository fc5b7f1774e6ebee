/*
 * Builds the viewer's fixed set of tools once and sends each tile's mouse events to whichever drag
 * tool is active. Drag tools are ToolElement wrappers that pair a kind, a label, a mouse button
 * and a tool instance; click tools are held directly. MouseDown finds the selected element for the
 * pressed button, cancels a different tool that was active before, and stores the new one in
 * _activeTool. MouseMove, MouseUp and MouseWheel then forward to that tool, and MouseUp drops it
 * when the tool reports it is not Handled. A right-button release with no move since the press
 * opens a shared context menu instead. Button assignments and defaults are saved to and loaded
 * from an XML file in the user config folder.
 */
using DraneRia.Images;
using DraneRia.Images.Graph;
using DraneRia.Layout.Controls;
using DraneRia.Layout.Elements;
using DraneRia.Layout.ToolManagment.Tools;
using DraneRia.ViewModels;
using System;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Xml.Serialization;

namespace DraneRia.Layout.ToolManagment
{
    public class ToolManager
    {
        #region Declarations and Properties

        /// <summary>
        /// Created on the first ShowContextMenu call and reused for every tile after that.
        /// </summary>
        private TileContextMenu _contextMenu;
        /// <summary>
        /// File name under the user config path, shared by SaveToolSettings and LoadToolSettings.
        /// </summary>
        private const string SettingsFileName = "ToolSettings.cfg";

        /// <summary>
        /// Tool receiving mouse tracking. MouseDown sets it, and it is cleared by MouseUp when the
        /// tool is not Handled, by CancelActiveTool, or by CheckScrollActiveTool.
        /// </summary>
        private InputTool _activeTool;
        /// <summary>
        /// Reset to false by each MouseDown and set by any MouseMove, even with no active tool;
        /// MouseUp uses it to tell a right click from a right drag.
        /// </summary>
        private bool _mouseWasMove;

        public OverlayConfig OverlayConfig { get; private set; }

        public ToolElement PanTool { get; private set; }
        public ToolElement ZoomTool { get; private set; }
        public ToolElement MagnifyGlassTool { get; private set; }
        public ToolElement BrightnessContrastTool { get; private set; }
        public ToolElement WindowLevelTool { get; private set; }
        public ToolElement RulerTool { get; private set; }
        public ToolElement AngleTool { get; private set; }
        public ToolElement CobbAngleTool { get; private set; }
        public ToolElement PathLengthTool { get; private set; }
        public ToolElement CalibrationTool { get; private set; }
        public ToolElement ReimerTool { get; private set; }
        public ToolElement AcetabularIndexTool { get; private set; }
        public ToolElement SharpAngleTool { get; private set; }
        public ToolElement CenterEdgeAngleTool { get; private set; }
        public ToolElement DopplerVelocityTool { get; private set; }
        public ToolElement DopplerDecelerationTool { get; private set; }
        public ToolElement DopplerTraceTool { get; private set; }
        public ToolElement AreaVolumeTool { get; private set; }
        public ToolElement DopplerTimeTool { get; private set; }
        public ToolElement Cursor3DTool { get; private set; }
        public ToolElement VolumeROITool { get; private set; }
        public ToolElement StackSeriesTool { get; private set; }
        public ToolElement StackFramesTool { get; private set; }
        public ToolElement EllipseTool { get; private set; }
        public ToolElement ArrowTool { get; private set; }
        public ToolElement TextTool { get; private set; }
        public ToolElement ProtocolScrollTool { get; private set; }
        public ToolElement FusionTool { get; private set; }

        /// <summary>
        /// Drag tools in the order that GetSelectedTool, MouseDown and LoadToolSettings search. If
        /// two selected elements share a button, FirstOrDefault returns the earlier one. The whole
        /// array is what gets serialized to the settings file.
        /// </summary>
        public ToolElement[] Elements { get; private set; }

        /// <summary>
        /// Holds the same instances exposed by the click-tool properties below; HangingProtocolTool
        /// and SeriesTransitionTool are not included.
        /// </summary>
        public ClickTool[] ClickTools { get; private set; }

        public InvertTool InvertTool { get; private set; }
        public DeleteAllMeasurementsTool DeleteAllMeasurementsTool { get; private set; }
        public DeleteLastMeasurementTool DeleteLastMeasurementTool { get; private set; }
        public DeleteCalibrationTool DeleteCalibrationTool { get; private set; }
        public OneByOneTool OneByOneTool { get; private set; }
        public CineLoopTool CineLoopTool { get; private set; }
        public ResetEffectsTool ResetEffectsTool { get; private set; }
        public ResetPositionTool ResetPositionTool { get; private set; }
        public ResetAllTool ResetAllTool { get; private set; }
        public RotateLeftTool RotateLeftTool { get; private set; }
        public RotateRightTool RotateRightTool { get; private set; }
        public FlipHorizontalTool FlipHorizontalTool { get; private set; }
        public FlipVerticalTool FlipVerticalTool { get; private set; }
        public DeleteAllAnnotationsTool DeleteAllAnnotationsTool { get; private set; }
        public QuadrantZoomTool QuadrantZoomTool { get; private set; }
        public HangingProtocolTool HangingProtocolTool { get; private set; }
        public SeriesTransitionTool SeriesTransitionTool { get; private set; }
        public ReferenceLineTool ReferenceLineTool { get; private set; }
        public SyncViewTool SyncViewTool { get; private set; }
        public SyncStackTool SyncStackTool { get; private set; }
        /// <summary>
        /// The seven MPRTool properties differ only in the MPRKind passed to the constructor.
        /// </summary>
        public MPRTool MPRCoronalTool { get; private set; }
        public MPRTool MPRSagittalTool { get; private set; }
        public MPRTool MPRAxialTool { get; private set; }
        public MPRTool MPRClearTool { get; private set; }
        public MPRTool IPMinimumTool { get; private set; }
        public MPRTool IPAverageTool { get; private set; }
        public MPRTool IPMaximumTool { get; private set; }
        public FullScreenTileTool FullScreenTileTool { get; private set; }

        #endregion

        /// <summary>
        /// Read through the AppManager singleton on every access; nothing is cached here.
        /// </summary>
        public ToolbarViewModel ToolBarModel => AppManager.Instance.ToolbarViewModel;

        /// <summary>
        /// Reuses a single menu instance and re-targets it at the given tile. The active tool is
        /// cancelled before the menu opens, so an unfinished interaction does not carry on beneath
        /// it.
        /// </summary>
        public void ShowContextMenu(TileItem tileItem)
        {
            if (_contextMenu == null)
            {
                // The menu's DataContext is the application-wide ToolManager from AppManager.
                _contextMenu = new TileContextMenu { DataContext = AppManager.Instance.ToolManager };
            }

            AppManager.Instance.ToolManager.CancelActiveTool();

            // Window, placement target and history source are reassigned on every call because the
            // one menu instance is shared by all tiles.
            _contextMenu.Workspace = tileItem.TileControl.TileScreen.Window;
            _contextMenu.PlacementTarget = tileItem;
            // The null-conditional yields a null history source when there is no current item.
            _contextMenu.HistoryMenuItem.ItemsSource = AppManager.Instance.MainViewerModel.Current?.RelevantHistory;
            _contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Each tool is built exactly once. Elements and ClickTools hold the same instances as the
        /// properties, so a change made through either view is seen by both.
        /// </summary>
        public ToolManager()
        {
            // Pan, Zoom and ProtocolScroll pass two booleans positionally; the other elements pass
            // at most the first and leave the rest to the ToolElement defaults.
            PanTool = new ToolElement(ToolElementKind.PanTool, "Pan", MouseButton.Left, new PanTool(), false, true, ShortCutOperation.Pan);
            ZoomTool = new ToolElement(ToolElementKind.ZoomTool, "Zoom", MouseButton.Right, new ZoomTool(), false, true, ShortCutOperation.Zoom);
            MagnifyGlassTool = new ToolElement(ToolElementKind.MagnifyGlassTool, "Magnifying Glass", MouseButton.Left, new MagnifyGlassTool(), tool: ShortCutOperation.MagnifyGlass);
            BrightnessContrastTool = new ToolElement(ToolElementKind.BrightnessContrastTool, "Brightness/Contrast", MouseButton.Right, new BrightnessContrastTool(), tool: ShortCutOperation.BrightnessContrast);
            // Built here but placed near the end of Elements, so it comes after every other
            // right-button element in lookups.
            FusionTool = new ToolElement(ToolElementKind.FusionTool, "PET-CT Adjustments", MouseButton.Right, new FusionTool(), true, tool: ShortCutOperation.Fusion);

            WindowLevelTool = new ToolElement(ToolElementKind.WindowLevelTool, "Window/Level", MouseButton.Right, new WindowLevelTool(), tool: ShortCutOperation.WindowLevel);
            RulerTool = new ToolElement(ToolElementKind.RulerTool, "Measurement", MouseButton.Left, new RulerTool(), true, tool : ShortCutOperation.Ruler);
            AngleTool = new ToolElement(ToolElementKind.AngleTool, "Angle", MouseButton.Left, new AngleTool(), true, tool: ShortCutOperation.Angle);
            CobbAngleTool = new ToolElement(ToolElementKind.CobbAngleTool, "Cobb Angle", MouseButton.Left, new CobbAngleTool(), true, tool: ShortCutOperation.CobbAngle);
            PathLengthTool = new ToolElement(ToolElementKind.PathLengthTool, "Path Length", MouseButton.Left, new PathLengthTool(), true, tool: ShortCutOperation.PathLength);
            CalibrationTool = new ToolElement(ToolElementKind.CalibrationTool, "Calibrate measurements", MouseButton.Left, new CalibrationTool(), true, tool: ShortCutOperation.Calibration);
            ReimerTool = new ToolElement(ToolElementKind.ReimerTool, "Reimer Index", MouseButton.Left, new ReimerTool(), true, tool: ShortCutOperation.Reimer);
            AcetabularIndexTool = new ToolElement(ToolElementKind.AcetabularIndexTool, "Acetabular Index", MouseButton.Left, new AcetabularIndexTool(), true, tool: ShortCutOperation.AcetabularIndex);
            SharpAngleTool = new ToolElement(ToolElementKind.SharpAngleTool, "Sharp Angle", MouseButton.Left, new SharpAngleTool(), true, tool: ShortCutOperation.SharpAngle);
            CenterEdgeAngleTool = new ToolElement(ToolElementKind.CenterEdgeAngleTool, "Center Edge Angle", MouseButton.Left, new CenterEdgeAngleTool(), true, tool: ShortCutOperation.CenterEdgeAngle);
            DopplerVelocityTool = new ToolElement(ToolElementKind.DopplerVelocityTool, "Doppler Velocity", MouseButton.Left, new DopplerVelocityTool(), true, tool: ShortCutOperation.DopplerVelocity);
            DopplerDecelerationTool = new ToolElement(ToolElementKind.DopplerDecelerationTool, "Doppler Deceleration", MouseButton.Left, new DopplerDecelerationTool(), true, tool: ShortCutOperation.DopplerDeceleration);
            DopplerTraceTool = new ToolElement(ToolElementKind.DopplerTraceTool, "Doppler Trace", MouseButton.Left, new DopplerTraceTool(), true, tool: ShortCutOperation.DopplerTrace);
            AreaVolumeTool = new ToolElement(ToolElementKind.AreaVolumeTool, "Area and Volume", MouseButton.Left, new AreaVolumeTool(), true, tool: ShortCutOperation.AreaVolume);
            DopplerTimeTool = new ToolElement(ToolElementKind.DopplerTimeTool, "Doppler Time", MouseButton.Left, new DopplerTimeTool(), true, tool: ShortCutOperation.DopplerTime);
            Cursor3DTool = new ToolElement(ToolElementKind.Cursor3DTool, "3D Cursor", MouseButton.Right, new Cursor3DTool(), tool: ShortCutOperation.Cursor3D);
            VolumeROITool = new ToolElement(ToolElementKind.VolumeROITool, "ROI Measurements", MouseButton.Right, new VolumeROITool(), tool: ShortCutOperation.VolumeROI);
            StackSeriesTool = new ToolElement(ToolElementKind.StackSeriesTool, "Stack Series", MouseButton.Left, new StackSeriesTool(), tool: ShortCutOperation.StackSeries);
            StackFramesTool = new ToolElement(ToolElementKind.StackFramesTool, "Stack Cine", MouseButton.Left, new StackFramesTool(), tool: ShortCutOperation.StackFrames);
            EllipseTool = new ToolElement(ToolElementKind.EllipseTool, "Ellipse", MouseButton.Left, new EllipseTool(), true, tool: ShortCutOperation.AnnotationEllipse);
            ArrowTool = new ToolElement(ToolElementKind.ArrowTool, "Arrow", MouseButton.Left, new ArrowTool(), true, tool: ShortCutOperation.AnnotationArrow);
            TextTool = new ToolElement(ToolElementKind.TextTool, "Text", MouseButton.Left, new TextTool(), true, tool: ShortCutOperation.AnnotationText);
            // The only element bound to the middle button.
            ProtocolScrollTool = new ToolElement(ToolElementKind.ProtocolScrollTool, "Next Hanging Protocol", MouseButton.Middle, new ProtocolScrollTool(), false, true, ShortCutOperation.ProtocolScroll);

            // The order differs from construction order: CalibrationTool follows DopplerTimeTool,
            // and FusionTool comes late. This order decides which element wins for a button in
            // FirstOrDefault lookups.
            Elements = new[]
                           {
                               PanTool, ZoomTool, MagnifyGlassTool, BrightnessContrastTool, 
                               WindowLevelTool, RulerTool, AngleTool, CobbAngleTool, PathLengthTool,
                               ReimerTool, AcetabularIndexTool, SharpAngleTool, CenterEdgeAngleTool,
                               DopplerVelocityTool, DopplerDecelerationTool, DopplerTraceTool,
                               AreaVolumeTool, DopplerTimeTool, CalibrationTool,
                               StackSeriesTool, StackFramesTool, EllipseTool, ArrowTool, TextTool, Cursor3DTool, FusionTool, VolumeROITool, ProtocolScrollTool
                           };

            InvertTool = new InvertTool();
            DeleteAllMeasurementsTool = new DeleteAllMeasurementsTool();
            DeleteLastMeasurementTool = new DeleteLastMeasurementTool();
            DeleteCalibrationTool = new DeleteCalibrationTool();
            OneByOneTool = new OneByOneTool();
            CineLoopTool = new CineLoopTool();
            ResetEffectsTool = new ResetEffectsTool();
            ResetPositionTool = new ResetPositionTool();
            ResetAllTool = new ResetAllTool();
            RotateLeftTool = new RotateLeftTool();
            RotateRightTool = new RotateRightTool();
            FlipHorizontalTool = new FlipHorizontalTool();
            FlipVerticalTool = new FlipVerticalTool();
            DeleteAllAnnotationsTool = new DeleteAllAnnotationsTool();
            ReferenceLineTool = new ReferenceLineTool();
            SyncViewTool = new SyncViewTool();
            SyncStackTool = new SyncStackTool();
            MPRCoronalTool = new MPRTool(MPRKind.Coronal);
            MPRSagittalTool = new MPRTool(MPRKind.Sagittal);
            MPRAxialTool = new MPRTool(MPRKind.Axial);
            MPRClearTool = new MPRTool(MPRKind.None);
            // The intensity projection tools are assigned in maximum, average, minimum order,
            // which is also their order in ClickTools.
            IPMaximumTool = new MPRTool(MPRKind.Maximum);
            IPAverageTool = new MPRTool(MPRKind.Average);
            IPMinimumTool = new MPRTool(MPRKind.Minimum);
            FullScreenTileTool = new FullScreenTileTool();
            QuadrantZoomTool = new QuadrantZoomTool();

            // Declared as ClickTool[], so every entry must derive from ClickTool.
            ClickTools = new ClickTool[] { InvertTool, DeleteAllMeasurementsTool, DeleteLastMeasurementTool, DeleteCalibrationTool,
                                    OneByOneTool, QuadrantZoomTool, ResetEffectsTool, ResetPositionTool, ResetAllTool, RotateLeftTool, RotateRightTool, FlipHorizontalTool,
                                    FlipVerticalTool, DeleteAllAnnotationsTool, ReferenceLineTool, SyncViewTool, SyncStackTool,
                                    MPRClearTool, MPRCoronalTool, MPRSagittalTool, MPRAxialTool, IPMaximumTool, IPAverageTool, IPMinimumTool, CineLoopTool, FullScreenTileTool};
        
            // Created after ClickTools is built and not added to it.
            HangingProtocolTool = new HangingProtocolTool();
            SeriesTransitionTool = new SeriesTransitionTool();
        }

        /// <summary>
        /// Returns the first element in Elements order that is bound to the button and Selected, or
        /// null if none is. For example, if the Left-bound PanTool is not selected but RulerTool
        /// is, the result is RulerTool.
        /// </summary>
        public ToolElement GetSelectedTool(MouseButton mouseButton)
        {
            return Elements.FirstOrDefault(t => t.MouseButton == mouseButton && t.Selected);
        }

        /// <summary>
        /// Serializes the entire Elements array. FileMode.Create truncates any existing file. Any
        /// exception is logged and reported as false instead of being thrown.
        /// </summary>
        public bool SaveToolSettings()
        {
            // Uses the ToolElement[] type so the output matches what LoadToolSettings
            // deserializes.
            var serializer = new XmlSerializer(typeof (ToolElement[]));

            try
            {
                using (var fs = new FileStream(Path.Combine(WorkareaConfigManager.UserConfigPath(true), SettingsFileName), FileMode.Create))
                {
                    serializer.Serialize(fs, Elements);
                }

                return true;
            }
            catch (Exception e)
            {
                AppManager.LogError("Tool Settings Xml serialization: ", e);
                return false;
            }
        }

        /// <summary>
        /// Merges saved settings into the existing elements rather than replacing them. Only
        /// MouseButton and Default are copied. Saved entries whose Kind matches no element are
        /// ignored, and elements missing from the file keep their constructor values. If the file
        /// is absent, nothing changes.
        /// </summary>
        public void LoadToolSettings()
        {
            string filePath = Path.Combine(WorkareaConfigManager.UserConfigPath(true), SettingsFileName);
            if (File.Exists(filePath))
            {
                var serializer = new XmlSerializer(typeof(ToolElement[]));
                try
                {
                    // FileShare.ReadWrite lets the read go ahead while another handle has the file
                    // open for writing.
                    using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var tools = (ToolElement[])serializer.Deserialize(fs);
                        if (tools != null)
                        {
                            // If the file holds duplicate entries for one Kind, the later entry
                            // overwrites the earlier one.
                            foreach (var tool in tools)
                            {
                                // Matching by Kind rather than by position keeps settings on the
                                // right element when Elements is reordered.
                                var elem = Elements.FirstOrDefault(t => t.Kind == tool.Kind);
                                if (elem != null)
                                {
                                    elem.MouseButton = tool.MouseButton;
                                    elem.Default = tool.Default;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    AppManager.LogError("Hanging Protocols Xml deserialization exception: ", e);
                }
            }
        }

        /// <summary>
        /// Selects the tile before anything else. A double press (ClickCount 2) applies full screen
        /// and returns without touching _activeTool or _mouseWasMove.
        /// </summary>
        public void MouseDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            AppManager.Instance.InitSelectedItem(tileItem, true);

            if (mouseArgs.ClickCount == 2)
            {
                FullScreenTileTool.Apply(tileItem);
                return;
            }

            // Same lookup as GetSelectedTool, keyed on the button that changed.
            var activeElem = Elements.FirstOrDefault(t => t.MouseButton == mouseArgs.ChangedButton && t.Selected);
            _mouseWasMove = false;

            var selectedTool = activeElem?.Tool;
            // The previous tool is cancelled only when switching. A press that resolves to the
            // same tool reuses it without Cancel, so its in-progress state carries over.
            if (_activeTool != null && _activeTool != selectedTool)
            {
                _activeTool.Cancel();
            }

            // If no element is selected for this button, _activeTool becomes null after any
            // previous tool was cancelled.
            _activeTool = selectedTool;

            _activeTool?.MouseButtonDown(tileItem, mouseArgs);
        }

        /// <summary>
        /// A right release with no move since the last MouseDown opens the context menu and skips
        /// the tool's MouseButtonUp; ShowContextMenu then cancels the active tool.
        /// </summary>
        public void MouseUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            if (!_mouseWasMove && mouseArgs.ChangedButton == MouseButton.Right)
            {
                ShowContextMenu(tileItem);
                return;
            }

            if (_activeTool == null) return;

            _activeTool.MouseButtonUp(tileItem, mouseArgs);

            // A tool that reports Handled as true stays active for later presses and moves. The
            // null-conditional leaves the field alone if it has already become null.
            if (_activeTool?.Handled == false)
            {
                _activeTool = null;
            }
        }

        /// <summary>
        /// Marks that movement happened even when no tool is active, which turns a later right
        /// release into a drag instead of a click.
        /// </summary>
        public void MouseMove(TileItem tileItem, MouseEventArgs mouseArgs)
        {
            _mouseWasMove = true;

            if (_activeTool != null)
            {
                // A tool with ContinuePlaying false stops the tile's playback and its cine loop
                // before tracking begins.
                if (_activeTool?.ContinuePlaying == false)
                {
                    tileItem.StopPlay(true);
                    CineLoopTool.Stop(tileItem.TileControl);
                }

                _activeTool.MouseTrack(tileItem, mouseArgs);
            }
        }

        /// <summary>
        /// Handling runs in priority order: the active tool first, and it consumes the event by
        /// returning true; then Ctrl zooms at the pointer; then Shift resizes a volume ROI;
        /// otherwise the tile scrolls.
        /// </summary>
        public void MouseWheel(TileItem tileItem, MouseWheelEventArgs mouseArgs)
        {
            if (_activeTool != null && _activeTool.MouseWheel(tileItem, mouseArgs))
            {
                // handled
                return;
            }

            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // Zoom is applied only when the tile has an image, centred on the pointer position
                // relative to the tile.
                if (tileItem.Image != null)
                {
                    (AppManager.Instance.ToolManager.ZoomTool.Tool as ZoomTool).Apply(tileItem, mouseArgs.Delta, mouseArgs.GetPosition(tileItem));
                }
            }
            else
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                if (tileItem.GraphTools != null)
                {
                    // The ROI changes by one step per wheel event whatever the delta's size: Delta
                    // above 0 gives +1, and 0 or below gives -1. It applies only when the tile has
                    // a VolumeROIGraphTool.
                    if (tileItem.GraphTools.Any(t => t is VolumeROIGraphTool))
                    {
                        (AppManager.Instance.ToolManager.VolumeROITool.Tool as VolumeROITool).ChangeDiameter(tileItem, mouseArgs.Delta > 0 ? 1 : -1);
                    }
                }

            }
            else
            {
                // The delta is negated, so a standard upward notch of +120 scrolls by -120.
                AppManager.Instance.Scroll(tileItem.TileControl, -mouseArgs.Delta);
            }
        }

        /// <summary>
        /// Does nothing when no tool is active; otherwise it calls Cancel and then clears the
        /// field, so a later MouseUp or MouseMove is not forwarded to the cancelled tool.
        /// </summary>
        public void CancelActiveTool()
        {
            if (_activeTool != null)
            {
                _activeTool.Cancel();
                _activeTool = null;
            }
        }

        /// <summary>
        /// Cancels the active tool only if it does not continue playing and its tile control is the
        /// given one; tools on other controls are left active.
        /// </summary>
        public void CheckScrollActiveTool(TileControl control)
        {
            if (_activeTool != null && _activeTool?.ContinuePlaying == false && _activeTool.GetTileControl() == control)
            {
                _activeTool.Cancel();
                _activeTool = null;
            }
        }

        /// <summary>
        /// Commits typed text to the tile when the active tool is a TextTool, and leaves
        /// _activeTool set afterwards.
        /// </summary>
        public void CheckTextActiveTool()
        {
            if (_activeTool is TextTool)
                (_activeTool as TextTool).SetTextToTile();
        }
    }
}
