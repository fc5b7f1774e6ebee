/*
 * Builds every viewer tool once, then turns mouse input on a tile into one of two things: direct
 * editing of an existing measurement, or calls on the drag tool chosen for the pressed button.
 * ToolManager owns the tools and routes MouseDown, MouseMove, MouseUp and MouseWheel. Across calls
 * it keeps one active drag tool and, separately, the measurement being edited, which MouseDown
 * starts, MouseMove drags and MouseUp commits. ToolElement ties a drag tool to a mouse button and
 * clears competing flags in AppManager.Instance.ToolManager.Elements so that selections and
 * defaults stay unique per button. Button assignments and defaults are saved to and loaded from an
 * XML settings file.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml.Serialization;
using DraneRia.Images;
using DraneRia.Utils;
using DraneRia.ViewModels;
using DraneRia.Layout.Elements;

namespace DraneRia.Layout
{
    /// <summary>
    /// Holds the tool instances in named properties and in the Elements and ClickTools arrays. The
    /// mouse handlers share _activeTool, _graphEditTool and _mouseWasMove, so they expect each
    /// press to be followed by moves and a release on the same manager.
    /// </summary>
    public class ToolManager
    {
        /// <summary>
        /// Both menus are created on first use and reused afterwards.
        /// </summary>
        GraphToolContextMenu _contextGraphToolMenu;
        TileContextMenu _contextMenu;

        /// <summary>
        /// Stored in the folder given by WorkareaConfigManager.UserConfigPath; it holds only each
        /// element's Name, MouseButton and Default.
        /// </summary>
        const string SettingsFileName = "ToolSettings.cfg";
        /// <summary>
        /// The drag tool that received the last MouseDown. It stays set across moves until it is
        /// cancelled or its MouseUp leaves it inactive.
        /// </summary>
        private InputTool _activeTool;
        /// <summary>
        /// Set by every move and cleared on each press, so MouseUp can tell a plain right click,
        /// which opens a context menu, from a right drag.
        /// </summary>
        bool _mouseWasMove;
        /// <summary>
        /// Last pointer position in original image coordinates while a measurement is dragged; each
        /// move sends the difference from it and then replaces it.
        /// </summary>
        private Point _graphEditPoint;
        /// <summary>
        /// Set together with _graphEditTile in MouseDown and cleared together in CancelGraphTool.
        /// While it is non-null, MouseMove drags this measurement instead of calling any tool.
        /// </summary>
        GraphTool _graphEditTool;
        TileItem _graphEditTile;

        /// <summary>
        /// The constructor writes button and Default straight into ToolElement fields, so none of
        /// the cross-element checks in the ToolElement setters run here, before Elements exists.
        /// </summary>
        public ToolManager()
        {
            // Arguments are kind, starting button, tool, AutoReset, Default and shortcut
            // operation. Pan on Left, Zoom on Right and ProtocolScroll on Middle are the only
            // starting defaults, one per button.
            PanTool = new ToolElement(ToolElementKind.PanTool, MouseButton.Left, new PanTool(), false, true, ShortCutOperation.Pan);
            ZoomTool = new ToolElement(ToolElementKind.ZoomTool, MouseButton.Right, new ZoomTool(), false, true, ShortCutOperation.Zoom);
            MagnifyGlassTool = new ToolElement(ToolElementKind.MagnifyGlassTool, MouseButton.Left, new MagnifyGlassTool(), false, false, ShortCutOperation.MagnifyGlass);
            BrightnessContrastTool = new ToolElement(ToolElementKind.BrightnessContrastTool, MouseButton.Right, new BrightnessContrastTool(), false, false, ShortCutOperation.BrightnessContrast);
            FusionTool = new ToolElement(ToolElementKind.FusionTool, MouseButton.Right, new FusionTool(), true, false, ShortCutOperation.Fusion);
            WindowLevelTool = new ToolElement(ToolElementKind.WindowLevelTool, MouseButton.Right, new WindowLevelTool(), false, false, ShortCutOperation.WindowLevel);

            RulerTool = new ToolElement(ToolElementKind.RulerTool, MouseButton.Left, new RulerTool(), true, false, ShortCutOperation.Ruler);
            AngleTool = new ToolElement(ToolElementKind.AngleTool, MouseButton.Left, new AngleTool(), true, false, ShortCutOperation.Angle);
            CobbAngleTool = new ToolElement(ToolElementKind.CobbAngleTool, MouseButton.Left, new CobbAngleTool(), true, false, ShortCutOperation.CobbAngle);
            PathLengthTool = new ToolElement(ToolElementKind.PathLengthTool, MouseButton.Left, new PathLengthTool(), true, false, ShortCutOperation.PathLength);
            CalibrationTool = new ToolElement(ToolElementKind.CalibrationTool, MouseButton.Left, new CalibrationTool(), true, false, ShortCutOperation.Calibration);
            ReimerTool = new ToolElement(ToolElementKind.ReimerTool, MouseButton.Left, new ReimerTool(), true, false, ShortCutOperation.Reimer);
            AcetabularIndexTool = new ToolElement(ToolElementKind.AcetabularIndexTool, MouseButton.Left, new AcetabularIndexTool(), true, false, ShortCutOperation.AcetabularIndex);
            SharpAngleTool = new ToolElement(ToolElementKind.SharpAngleTool, MouseButton.Left, new SharpAngleTool(), true, false, ShortCutOperation.SharpAngle);
            CenterEdgeAngleTool = new ToolElement(ToolElementKind.CenterEdgeAngleTool, MouseButton.Left, new CenterEdgeAngleTool(), true, false, ShortCutOperation.CenterEdgeAngle);
            DopplerVelocityTool = new ToolElement(ToolElementKind.DopplerVelocityTool, MouseButton.Left, new DopplerVelocityTool(), true, false, ShortCutOperation.DopplerVelocity);
            DopplerDecelerationTool = new ToolElement(ToolElementKind.DopplerDecelerationTool, MouseButton.Left, new DopplerDecelerationTool(), true, false, ShortCutOperation.DopplerDeceleration);
            DopplerTraceTool = new ToolElement(ToolElementKind.DopplerTraceTool, MouseButton.Left, new DopplerTraceTool(), true, false, ShortCutOperation.DopplerTrace);
            AreaVolumeTool = new ToolElement(ToolElementKind.AreaVolumeTool, MouseButton.Left, new AreaVolumeTool(), true, false, ShortCutOperation.AreaVolume);
            DopplerTimeTool = new ToolElement(ToolElementKind.DopplerTimeTool, MouseButton.Left, new DopplerTimeTool(), true, false, ShortCutOperation.DopplerTime);
            Cursor3DTool = new ToolElement(ToolElementKind.Cursor3DTool, MouseButton.Right, new Cursor3DTool(), false, false, ShortCutOperation.Cursor3D);
            VolumeROITool = new ToolElement(ToolElementKind.VolumeROITool, MouseButton.Right, new VolumeROITool(), false, false, ShortCutOperation.VolumeROI);
            StackSeriesTool = new ToolElement(ToolElementKind.StackSeriesTool, MouseButton.Left, new StackSeriesTool(), false, false, ShortCutOperation.StackSeries);
            StackFramesTool = new ToolElement(ToolElementKind.StackFramesTool, MouseButton.Left, new StackFramesTool(), false, false, ShortCutOperation.StackFrames);

            EllipseTool = new ToolElement(ToolElementKind.EllipseTool, MouseButton.Left, new EllipseTool(), true, false, ShortCutOperation.AnnotationEllipse);
            ArrowTool = new ToolElement(ToolElementKind.ArrowTool, MouseButton.Left, new ArrowTool(), true, false, ShortCutOperation.AnnotationArrow);
            TextTool = new ToolElement(ToolElementKind.TextTool, MouseButton.Left, new TextTool(), true, false, ShortCutOperation.AnnotationText);

            ProtocolScrollTool = new ToolElement(ToolElementKind.ProtocolScrollTool, MouseButton.Middle, new ProtocolScrollTool(), false, true, ShortCutOperation.ProtocolScroll);

            // Every ToolElement built above is listed here. The setters, GetSelectedTool, settings
            // loading and MouseDown all search only this array, so an element left out could not
            // be selected by button or saved.
            Elements = new ToolElement[]
            {
                PanTool,
                ZoomTool,
                MagnifyGlassTool,
                BrightnessContrastTool,
                WindowLevelTool,

                RulerTool,
                AngleTool,
                CobbAngleTool,
                PathLengthTool,
                ReimerTool,
                AcetabularIndexTool,
                SharpAngleTool,
                CenterEdgeAngleTool,
                DopplerVelocityTool,
                DopplerDecelerationTool,
                DopplerTraceTool,
                AreaVolumeTool,
                DopplerTimeTool,
                CalibrationTool,
                StackSeriesTool,
                StackFramesTool,

                EllipseTool,
                ArrowTool,
                TextTool,

                Cursor3DTool,

                FusionTool,
                VolumeROITool,

                ProtocolScrollTool
            };

            // One-shot tools with no mouse button; unlike the elements above, they are gathered in
            // ClickTools below.
            InvertTool = new InvertTool();
            DeleteAllMeasurementsTool = new DeleteAllMeasurementsTool();
            DeleteLastDrawTool = new DeleteLastDraw();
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

            // The same MPRTool type serves every projection mode; MPRKind.None gives the clearing
            // instance.
            MPRCoronalTool = new MPRTool(MPRKind.Coronal);
            MPRSagittalTool = new MPRTool(MPRKind.Sagittal);
            MPRAxialTool = new MPRTool(MPRKind.Axial);
            MPRClearTool = new MPRTool(MPRKind.None);

            IPMaximumTool = new MPRTool(MPRKind.Maximum);
            IPAverageTool = new MPRTool(MPRKind.Average);
            IPMinimumTool = new MPRTool(MPRKind.Minimum);

            FullScreenTileTool = new FullScreenTileTool();

            QuadrantZoomTool = new QuadrantZoomTool();

            ClickTools = new ClickTool[]
            {
                InvertTool,
                DeleteAllMeasurementsTool,
                DeleteLastDrawTool,
                DeleteCalibrationTool,
                OneByOneTool,
                QuadrantZoomTool,

                ResetEffectsTool,
                ResetPositionTool,
                ResetAllTool,
                RotateLeftTool,
                RotateRightTool,
                FlipHorizontalTool,
                FlipVerticalTool,
                DeleteAllAnnotationsTool,

                ReferenceLineTool,
                SyncViewTool,
                SyncStackTool,
                MPRClearTool,
                MPRCoronalTool,
                MPRSagittalTool,
                MPRAxialTool,
                IPMaximumTool,
                IPAverageTool,
                IPMinimumTool,
                CineLoopTool,
                FullScreenTileTool
            };

            // These three are kept only as properties and belong to neither array.
            HangingProtocolTool = new HangingProtocolTool();
            ImageGroupingTool = new ImageGroupingTool();
            SeriesTransitionTool = new SeriesTransitionTool();
        }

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

        public ToolElement[] Elements { get; private set; }
        public ClickTool[] ClickTools { get; private set; }

        public InvertTool InvertTool { get; private set; }
        public DeleteAllMeasurementsTool DeleteAllMeasurementsTool { get; private set; }
        public DeleteLastDraw DeleteLastDrawTool { get; private set; }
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
        public ImageGroupingTool ImageGroupingTool { get; private set; }
        public SeriesTransitionTool SeriesTransitionTool { get; private set; }

        public ReferenceLineTool ReferenceLineTool { get; private set; }
        public SyncViewTool SyncViewTool { get; private set; }
        public SyncStackTool SyncStackTool { get; private set; }

        public MPRTool MPRCoronalTool { get; private set; }
        public MPRTool MPRSagittalTool { get; private set; }
        public MPRTool MPRAxialTool { get; private set; }
        public MPRTool MPRClearTool { get; private set; }

        public MPRTool IPMinimumTool { get; private set; }
        public MPRTool IPAverageTool { get; private set; }
        public MPRTool IPMaximumTool { get; private set; }

        public FullScreenTileTool FullScreenTileTool { get; private set; }

        /// <summary>
        /// Read through AppManager on each access rather than stored.
        /// </summary>
        public ToolbarViewModel ToolBarModel
        {
            get { return AppManager.Instance.ToolbarViewModel; }
        }

        /// <summary>
        /// Opens the menu for the outermost tool. The loop climbs Parent links to the root, so a
        /// click on a child part acts on the whole measurement.
        /// </summary>
        public void ShowGraphToolContextMenu(TileItem tileItem, GraphTool graphTool)
        {
            if (_contextGraphToolMenu == null)
            {
                _contextGraphToolMenu = new GraphToolContextMenu();
            }
            while (graphTool.Parent != null)
            {
                graphTool = graphTool.Parent;
            }
            _contextGraphToolMenu.ShowMenu(tileItem, graphTool);
        }

        /// <summary>
        /// The tile menu's DataContext is the ToolManager held by AppManager.Instance, read once
        /// when the menu is first created.
        /// </summary>
        public void ShowContextMenu(TileItem tileItem)
        {
            if (_contextMenu == null)
            {
                _contextMenu = new TileContextMenu { DataContext = AppManager.Instance.ToolManager };
            }
            _contextMenu.ShowMenu(tileItem);
        }

        /// <summary>
        /// Returns null when no element on that button is selected. SetState and the MouseButton
        /// setter normally leave at most one selected element per button, so the first match is the
        /// one in use.
        /// </summary>
        public ToolElement GetSelectedTool(MouseButton mouseButton)
        {
            return Elements.FirstOrDefault(t => t.MouseButton == mouseButton && t.Selected);
        }

        /// <summary>
        /// FileMode.Create overwrites any earlier file with the whole Elements array. Failures are
        /// logged and reported as false instead of thrown.
        /// </summary>
        public bool SaveToolSettings()
        {
            var serializer = new XmlSerializer(typeof(ToolElement[]));
            try
            {
                var path = System.IO.Path.Combine(WorkareaConfigManager.UserConfigPath(true), SettingsFileName);
                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Create))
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
        /// A missing file leaves the constructor defaults in place. Loaded entries are matched to
        /// live elements by Kind; kinds not present in Elements are skipped, and elements absent
        /// from the file keep their current values.
        /// </summary>
        public void LoadToolSettings()
        {
            var path = System.IO.Path.Combine(WorkareaConfigManager.UserConfigPath(true), SettingsFileName);
            if (System.IO.File.Exists(path))
            {
                // Building the new ToolElement objects runs their MouseButton and Default setters,
                // which read AppManager.Instance.ToolManager.Elements.
                var serializer = new XmlSerializer(typeof(ToolElement[]));
                try
                {
                    using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    {
                        var elements = serializer.Deserialize(fs) as ToolElement[];
                        if (elements != null)
                        {
                            foreach (var el in elements)
                            {
                                var it = Elements.FirstOrDefault(t => t.Kind == el.Kind);
                                if (it != null)
                                {
                                    // Assigned through the setters. Moving an element onto a
                                    // button whose default or selected element is another one
                                    // drops this element's Default or Selected flag, and setting
                                    // Default to true clears the previous default on that button.
                                    it.MouseButton = el.MouseButton;
                                    it.Default = el.Default;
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
        /// Ends a measurement drag started in MouseDown. With apply false, the changes are reverted
        /// through CancelChanges at the last drag point. Either way the selection is cleared,
        /// annotation visibility is refreshed for the tile's image source and both edit fields are
        /// emptied. Returns whether an edit was in progress.
        /// </summary>
        public bool CancelGraphTool(bool apply)
        {
            if (_graphEditTool != null)
            {
                if (!apply)
                {
                    _graphEditTool.CancelChanges(_graphEditPoint);
                }
                _graphEditTool.ResetSelection();
                AppManager.Instance.AnnotationsVisibleUpdate(_graphEditTile.Image.ImageSource);
                _graphEditTool = null;
                _graphEditTile = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Routes a press in three stages. A double click with no active tool toggles the
        /// full-screen tile. A left press on a DICOM image while no tool is mid-action grabs a
        /// selected measurement for dragging. Otherwise the element selected for the changed button
        /// becomes the active tool.
        /// </summary>
        public void MouseDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            AppManager.Instance.InitSelectedItem(tileItem, true);

            if (_activeTool == null && mouseArgs.ClickCount == 2)
            {
                FullScreenTileTool.Apply(tileItem);
                return;
            }

            _mouseWasMove = false;
            // A tool that is still mid-action keeps the press, so measurement editing is tried
            // only when none is.
            if (_activeTool == null || !_activeTool.IsActive)
            {
                // Any stops at the first graph tool whose GetSelection is non-null and leaves it
                // in _graphEditTool. If none has a selection, the last assignment leaves the field
                // null.
                if (mouseArgs.LeftButton == MouseButtonState.Pressed && tileItem.Image != null && tileItem.Image.ImageSource is ViewerDicomSource)
                {
                    ((tileItem.Image.ImageSource as ViewerDicomSource).GraphTools).Any(t => (_graphEditTool = t.GetSelection()) != null);
                    if (_graphEditTool != null)
                    {
                        // Converted to original image coordinates so later deltas do not depend on
                        // zoom or pan. Returning here keeps the press away from the selected tool.
                        _graphEditPoint = tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem));
                        _graphEditTool.StartChanges(_graphEditPoint);
                        _graphEditTile = tileItem;
                        return;
                    }
                }
            }

            // Matches on ChangedButton, the button that caused this event, not on whichever
            // buttons are held.
            var selected = Elements.FirstOrDefault(t => t.MouseButton == mouseArgs.ChangedButton && t.Selected);
            var tool = selected != null ? selected.Tool : null;

            // The previous tool is cancelled before switching so it cannot keep a half-finished
            // action. If no element is selected for this button, _activeTool becomes null and the
            // press is dropped.
            if (_activeTool != null && _activeTool != tool)
            {
                _activeTool.Cancel();
            }

            _activeTool = tool;
            if (_activeTool != null)
            {
                _activeTool.MouseButtonDown(tileItem, mouseArgs);
            }
        }

        /// <summary>
        /// A right release without movement, while no tool is mid-action, opens a menu. The
        /// measurement menu opens when some graph tool reports a selection, found as in MouseDown;
        /// otherwise the tile menu opens. Any other release commits a measurement drag and passes
        /// the release to the active tool.
        /// </summary>
        public void MouseUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            if (!_mouseWasMove && mouseArgs.ChangedButton == MouseButton.Right)
            {
                if (_activeTool == null || !_activeTool.IsActive)
                {
                    CancelActiveTool();

                    var graphTool = default(GraphTool);
                    if (tileItem.Image != null && (tileItem.Image.ImageSource is ViewerDicomSource))
                        ((tileItem.Image.ImageSource as ViewerDicomSource).GraphTools).Any(t => (graphTool = t.GetSelection()) != null);
                    if (graphTool != null)
                    {
                        ShowGraphToolContextMenu(tileItem, graphTool);
                    }
                    else
                    {
                        ShowContextMenu(tileItem);
                    }
                    return;
                }
            }

            // Passes true, so a dragged measurement keeps its new position.
            CancelGraphTool(true);
            if (_activeTool != null)
            {
                _activeTool.MouseButtonUp(tileItem, mouseArgs);
                // Once the tool reports it is no longer active after the release, it is cancelled
                // and cleared, so the next press starts fresh.
                if (_activeTool != null && !_activeTool.IsActive)
                {
                    CancelActiveTool();
                }
            }
        }

        /// <summary>
        /// Handles three cases in priority order: dragging a grabbed measurement, feeding the
        /// active tool, or updating hover highlights when nothing is active.
        /// </summary>
        public void MouseMove(TileItem tileItem, MouseEventArgs mouseArgs)
        {
            _mouseWasMove = true;
            if (_graphEditTool != null)
            {
                // Example: if the last point was (100, 50) and the pointer now maps to (103, 48),
                // MoveSelection receives (3, -2) and (103, 48) becomes the new reference.
                var current = tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem));
                _graphEditTool.MoveSelection(current - _graphEditPoint);
                // IsLoaded is cleared on the moved measurement before the tools layer is redrawn.
                _graphEditTool.IsLoaded = false;
                _graphEditPoint = current;
                tileItem.Draw(TileHostLayer.Tools);
            }
            else if (_activeTool != null)
            {
                // Tools without ContinuePlaying stop tile playback and the cine loop on the tile's
                // control before tracking the move.
                if (_activeTool != null && !_activeTool.ContinuePlaying)
                {
                    tileItem.StopPlay(true);
                    CineLoopTool.Stop(tileItem.TileControl);
                }
                _activeTool.MouseTrack(tileItem, mouseArgs);
            }
            else if (tileItem.Image != null && tileItem.Image.ImageSource is ViewerDicomSource)
            {
                // Hover works in tile coordinates with the current transform, unlike dragging,
                // which uses original image coordinates.
                var current = mouseArgs.GetPosition(tileItem);
                var draw = false;
                var selected = false;
                var tools = (tileItem.Image.ImageSource as ViewerDicomSource).GraphTools;
                // Walks from the last tool to the first. Every tool's selection is reset, and only
                // the first one met that reports a hover is highlighted, so among overlapping
                // measurements the one later in the list wins. The layer is redrawn only if a
                // reset changed something or a hover was found.
                for (var i = tools.Count - 1; i >= 0; i--)
                {
                    draw |= tools[i].ResetSelection();
                    if (!selected && tools[i].Hover(tileItem.Image.Transformation.CurrentTransform, current))
                    {
                        selected = true;
                        draw = true;
                    }
                }
                if (draw)
                {
                    tileItem.Draw(TileHostLayer.Tools);
                }
            }
        }

        /// <summary>
        /// The active tool gets the first chance and consumes the event by returning true.
        /// Otherwise Ctrl zooms at the pointer, Shift resizes a volume ROI and a plain wheel
        /// scrolls the tile control.
        /// </summary>
        public void MouseWheel(TileItem tileItem, MouseWheelEventArgs mouseArgs)
        {
            if (_activeTool != null)
            {
                if (_activeTool.MouseWheel(tileItem, mouseArgs))
                {
                    return;
                }
            }

            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // The raw Delta is passed, so a larger wheel step zooms further.
                if (tileItem.Image != null)
                {
                    (ZoomTool.Tool as ZoomTool).Apply(tileItem, mouseArgs.Delta, mouseArgs.GetPosition(tileItem));
                }
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                if (tileItem.GraphTools != null)
                {
                    // The diameter changes by exactly one step per event whatever the Delta
                    // magnitude: a positive Delta grows it by 1, and zero or negative shrinks it
                    // by 1.
                    if (tileItem.GraphTools.Any(t => t is VolumeROIGraphTool))
                    {
                        (VolumeROITool.Tool as VolumeROITool).ChangeDiameter(tileItem, mouseArgs.Delta > 0 ? 1 : -1);
                    }
                }
            }
            else
            {
                // The sign is flipped, so a Delta of 120 scrolls by -120.
                AppManager.Instance.Scroll(tileItem.TileControl, -mouseArgs.Delta);
            }
        }

        /// <summary>
        /// Returns whether a tool was active. SetState calls this on every selection change.
        /// </summary>
        public bool CancelActiveTool()
        {
            if (_activeTool != null)
            {
                _activeTool.Cancel();
                _activeTool = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Cancels the active tool only when it works on the given control and does not keep
        /// playing; a tool on another control is left alone.
        /// </summary>
        public void CheckScrollActiveTool(TileControl control)
        {
            if (_activeTool != null && !_activeTool.ContinuePlaying)
            {
                if (_activeTool.GetTileControl() == control)
                {
                    CancelActiveTool();
                }
            }
        }

        public void CheckTextActiveTool()
        {
            // Only a TextTool reacts: it puts its text on the tile while staying the active tool.
            if (_activeTool is TextTool)
            {
                (_activeTool as TextTool).SetTextToTile();
            }
        }
    }

    /// <summary>
    /// Binds one drag tool to a mouse button. Name, MouseButton and Default form the XML settings;
    /// everything marked XmlIgnore comes from the constructor or is derived. The setters reach into
    /// AppManager.Instance.ToolManager.Elements to keep selections and defaults unique per button.
    /// </summary>
    [Serializable]
    public class ToolElement : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Written directly by the constructor; later changes go through MouseButton.
        /// </summary>
        private MouseButton _mouseButton;
        /// <summary>
        /// True only while the MouseButton notifications run, so a button change arriving from a
        /// handler in that window is ignored.
        /// </summary>
        private bool _lockChange;
        private bool _selected;
        private bool _default;

        /// <summary>
        /// Needed by XmlSerializer, which fills Name, MouseButton and Default afterwards; Tool and
        /// Operation stay unset on such instances.
        /// </summary>
        public ToolElement() { }
        public ToolElement(ToolElementKind kind, MouseButton mouseButton, InputTool tool, bool autoReset, bool defaultTool, ShortCutOperation operation)
        {
            AutoReset = autoReset;
            Kind = kind;
            Tool = tool;
            Operation = operation;
            _default = defaultTool;
            _mouseButton = mouseButton;
        }

        [XmlIgnore]
        public bool AutoReset { get; private set; }

        [XmlIgnore]
        public ToolElementKind Kind { get; set; }
        /// <summary>
        /// Serialized form of Kind. Parsing ignores case, and a name that does not parse sets Kind
        /// to default(ToolElementKind).
        /// </summary>
        public string Name
        {
            get { return Kind.ToString("G"); }
            set
            {
                ToolElementKind result;
                Kind = (Enum.TryParse<ToolElementKind>(value, true, out result)) ? result : default(ToolElementKind);
            }
        }

        /// <summary>
        /// Derived from Operation through InternalUtils.GetDescription.
        /// </summary>
        [XmlIgnore]
        public string Title { get { return InternalUtils.GetDescription(Operation); } }

        [XmlIgnore]
        public InputTool Tool { get; private set; }

        [XmlIgnore]
        public ShortCutOperation Operation { get; private set; }

        /// <summary>
        /// Looked up in the shortcut configuration on every read.
        /// </summary>
        [XmlIgnore]
        public string ShortCut
        {
            get { return AppManager.Instance.ShortCutConfig.GetShortCut(Operation); }
        }

        /// <summary>
        /// One-character label for the bound button: L, R, M, 1 or 2, and empty for any other
        /// value.
        /// </summary>
        [XmlIgnore]
        public string Button
        {
            get
            {
                switch (_mouseButton)
                {
                case MouseButton.Left: return "L";
                case MouseButton.Right: return "R";
                case MouseButton.Middle: return "M";
                case MouseButton.XButton1: return "1";
                case MouseButton.XButton2: return "2";
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// A change is ignored when the value is the same or _lockChange is set. After the move, if
        /// another element already holds Default or Selected on the new button, this element gives
        /// up its own flag, so the element already there wins. Example: moving Pan, the Left
        /// default, to Right, where Zoom is default, leaves Zoom as the Right default and clears
        /// Pan's flag.
        /// </summary>
        public MouseButton MouseButton
        {
            get { return _mouseButton; }
            set
            {
                if (_mouseButton != value && !_lockChange)
                {
                    _mouseButton = value;
                    if (Default)
                    {
                        var it = AppManager.Instance.ToolManager.Elements.FirstOrDefault(t => t != this && t.Default && t.MouseButton == _mouseButton);
                        if (it != null)
                        {
                            Default = false;
                        }
                    }
                    if (Selected)
                    {
                        var it = AppManager.Instance.ToolManager.Elements.FirstOrDefault(t => t != this && t.Selected && t.MouseButton == _mouseButton);
                        if (it != null)
                        {
                            Selected = false;
                        }
                    }

                    // Raising both notifications under the lock blocks re-entrant button changes
                    // from bound controls during the update.
                    _lockChange = true;
                    OnPropertyChanged("MouseButton");
                    OnPropertyChanged("Button");
                    _lockChange = false;
                }
            }
        }

        /// <summary>
        /// Not serialized, so selections start fresh on each run.
        /// </summary>
        [XmlIgnore]
        public bool Selected
        {
            get { return _selected; }
            set
            {
                if (_selected != value)
                {
                    SetState(value);
                    // Checks _selected rather than value because SetState refuses the selection
                    // when the tool fails to activate.
                    if (_selected && AppManager.Instance.TypingWindow != null)
                    {
                        AppManager.Instance.TypingWindow.SetActiveTool();
                    }
                }
            }
        }

        /// <summary>
        /// Always cancels the current active tool first, including on deselect. Selecting calls
        /// Tool.Activate: on success every other selected element on the same button is deselected,
        /// and on failure this element ends up unselected. The property change is raised in both
        /// cases.
        /// </summary>
        public void SetState(bool value)
        {
            AppManager.Instance.ToolManager.CancelActiveTool();
            if (value)
            {
                if (Tool.Activate())
                {
                    foreach (var it in AppManager.Instance.ToolManager.Elements)
                    {
                        // When reached through Selected, this element is not yet marked selected,
                        // so the loop clears only the others.
                        if (it.Selected && it.MouseButton == _mouseButton)
                        {
                            it.Selected = false;
                        }
                    }
                }
                else
                {
                    value = false;
                }
            }
            _selected = value;
            OnPropertyChanged("Selected");
        }

        /// <summary>
        /// Setting true first clears Default on every other element with the same button, which
        /// keeps one default per button; setting false just clears this flag.
        /// </summary>
        public bool Default
        {
            get { return _default; }
            set
            {
                if (_default != value)
                {
                    if (value)
                    {
                        foreach (var it in AppManager.Instance.ToolManager.Elements)
                        {
                            if (it.Default && it.MouseButton == _mouseButton)
                            {
                                it.Default = false;
                            }
                        }
                    }
                    _default = value;
                    OnPropertyChanged("Default");
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copies the handler to a local before the null check, so an unsubscribe between the check
        /// and the call cannot cause a call through null.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
