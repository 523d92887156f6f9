/*
 * Backs a user control that stacks a magnitude plot (Plot) over a phase plot (PhasePlot) and adds
 * WPF layers on top of them: crosshair lines, a hover readout, several overlays placed inside the
 * plot area, and a canvas that live RTA frames are painted onto. Watchers on each PlotView.Model
 * re-run axis-annotation cleanup, overlay placement and crosshair attachment after layout, each
 * time a new model is assigned. On the phase chart, a set of private flags forms a mouse state
 * machine. It separates region selection, the full-sub band drag, the Alt align drag and vertical
 * panning, and it hands finished gestures to the MainViewModel taken from DataContext.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using OxyPlot.Annotations;
using OxyPlot.Wpf;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Ui;
using MineLix.ViewModels;
using Axis = OxyPlot.Axes.Axis;
using LinearAxis = OxyPlot.Axes.LinearAxis;
using LogarithmicAxis = OxyPlot.Axes.LogarithmicAxis;
using PlotModel = OxyPlot.PlotModel;
using OxyKeyEventArgs = OxyPlot.OxyKeyEventArgs;
using OxyMouseEventArgs = OxyPlot.OxyMouseEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ContextMenuEventArgs = System.Windows.Controls.ContextMenuEventArgs;
using Control = System.Windows.Controls.Control;
using Brushes = System.Windows.Media.Brushes;

namespace MineLix.Views
{
    public partial class AnalysisPlotView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The change callback disposes any existing ManualEqGraphController and builds a new one
        /// for the new editor, so a binding that replaces the editor also replaces the controller.
        /// </summary>
        public static readonly DependencyProperty ManualEqEditorProperty =
            DependencyProperty.Register(nameof(ManualEqEditor), typeof(ManualEqEditorViewModel),
                typeof(AnalysisPlotView), new PropertyMetadata(null, OnManualEqEditorChanged));

        /// <summary>
        /// Only a CLR wrapper around ManualEqEditorProperty. Assigning it runs
        /// OnManualEqEditorChanged the same way a binding does.
        /// </summary>
        public ManualEqEditorViewModel? ManualEqEditor
        {
            get => (ManualEqEditorViewModel?)GetValue(ManualEqEditorProperty);
            set => SetValue(ManualEqEditorProperty, value);
        }

        /// <summary>
        /// The magnitude model that the crosshair handlers were last attached for. AttachCrosshair
        /// compares instances against it so that the same model never gets a second set of
        /// handlers.
        /// </summary>
        private PlotModel? _attachedMagModel;
        /// <summary>
        /// The model whose Updated event currently repositions the RTA band label and corner
        /// controls. It is null when no such subscription exists.
        /// </summary>
        private PlotModel? _rtaBandLabelPlotModel;
        /// <summary>
        /// Fallback sizes for overlays that have not been measured yet, used while their
        /// ActualWidth or ActualHeight is still 1 px or less.
        /// </summary>
        private const double DefaultRtaBandScreenshotLabelWidth = 64;
        private const double DefaultRtaBandScreenshotLabelHeight = 22;
        private const double DefaultRtaChartCornerControlsWidth = 140;
        private const double DefaultRtaChartCornerControlsHeight = 26;
        private PlotModel? _attachedPhaseModel;
        /// <summary>
        /// Created on Loaded or when ManualEqEditor changes, and disposed by
        /// DetachManualEqController when the control unloads or the editor is replaced.
        /// </summary>
        private ManualEqGraphController? _manualEqController;
        /// <summary>
        /// The default delay-finder card size. The last constant is the frequency whose x position
        /// on the magnitude plot anchors the card's default placement.
        /// </summary>
        private const double DefaultSweepDelayOverlayWidth = 280;
        private const double DefaultSweepDelayOverlayHeight = 118;
        private const double SweepDelayAnchorFrequencyHz = 1000;

        /// <summary>
        /// Keeps its own state between frames. Clear is used to blank the overlay when the source
        /// goes away or a frame is empty.
        /// </summary>
        private readonly LiveRtaBarCanvasRenderer _liveRtaBarCanvasRenderer = new();
        /// <summary>
        /// The view model whose LiveRtaBarCanvasFrameReady event is subscribed. It is null while no
        /// view model is attached, which lets Loaded tell whether it has to re-attach.
        /// </summary>
        private MainViewModel? _attachedLiveRtaVm;

        /// <summary>
        /// InitializeComponent has to run first, because every later line uses named elements from
        /// the XAML. The region handlers are attached before the pan handlers, so on PhasePlot the
        /// region handlers run first for the preview events that both groups share.
        /// </summary>
        public AnalysisPlotView()
        {
            InitializeComponent();
            RegisterPlotModelWatcher(Plot, AttachMagnitudeCrosshairWhenReady);
            RegisterPlotModelWatcher(PhasePlot, AttachPhaseCrosshairWhenReady);

            // Two Unloaded handlers share the teardown. This one disposes the manual EQ
            // controller, and OnAnalysisPlotViewLoaded builds a new one if the control is loaded
            // again.
            Unloaded += (_, _) => DetachManualEqController();
            Loaded += OnAnalysisPlotViewLoaded;
            Unloaded += OnAnalysisPlotViewUnloaded;
            DataContextChanged += OnAnalysisPlotDataContextChanged;
            DelayFinderOverlayRoot.IsVisibleChanged += DelayFinderOverlay_IsVisibleChanged;
            RtaBandScreenshotLabelRoot.IsVisibleChanged += RtaBandScreenshotLabel_IsVisibleChanged;
            // Overlays resize when their content changes, so they are placed again at their new
            // size while visible. Placement needs the measured size to keep the bottom-right
            // corner inside the plot area.
            RtaBandScreenshotLabelRoot.SizeChanged += (_, _) =>
            {
                if (RtaBandScreenshotLabelRoot.IsVisible)
                {
                    PlaceRtaBandScreenshotLabelInPlotArea();
                }
            };
            RtaChartCornerControlsRoot.IsVisibleChanged += RtaChartCornerControls_IsVisibleChanged;
            RtaChartCornerControlsRoot.SizeChanged += (_, _) =>
            {
                if (RtaChartCornerControlsRoot.IsVisible)
                {
                    PlaceRtaChartCornerControlsInPlotArea();
                }
            };
            AttachPhaseRegionMouseHandlers();
            AttachPhaseChartVerticalPanHandlers();
        }

        /// <summary>
        /// Phase-chart drag state. The *Pending flags mean a button is down but the pointer has not
        /// yet moved past the threshold, and *Dragging or *Active mean the gesture has started. The
        /// start points are in PhasePlot coordinates, and the start frequencies are in Hz (NaN if
        /// the press missed the axes).
        /// </summary>
        private bool _phaseRegionDragging;
        private double _phaseRegionDragStartHz;
        private RectangleAnnotation? _phaseRegionDragAnnotation;
        private TextAnnotation? _phaseRegionDragLabelAnnotation;
        private bool _phaseRegionRightDragPending;
        private bool _phaseRegionLeftDragPending;
        private Point _phaseRegionRightDragStartPoint;
        private Point _phaseRegionLeftDragStartPoint;
        /// <summary>
        /// Movement thresholds in device-independent pixels, checked separately on each axis: more
        /// than 6 px starts a region drag, and more than 5 px starts a full-sub band drag.
        /// </summary>
        private const double PhaseRegionDragThresholdPx = 6;
        private const double FullSubAlignDragThresholdPx = 5;
        /// <summary>
        /// The Tag given to the live Hz label annotation, so that RemovePhaseRegionDragLabel can
        /// find every copy in the model's annotations.
        /// </summary>
        private const string TagPhaseRegionDragLabel = "phase_region_drag_label";

        /// <summary>
        /// For the Alt drag, the last point is updated on every move, so the view model receives
        /// horizontal deltas between moves rather than the total offset from the press.
        /// </summary>
        private bool _phaseAlignAltDragActive;
        private Point _phaseAlignAltDragLastPoint;
        private bool _fullSubAlignRightDragPending;
        private bool _fullSubAlignDragging;
        private Point _fullSubAlignRightDragStartPoint;
        private double _fullSubAlignDragStartHz;

        /// <summary>
        /// Vertical pan state for the phase chart. Pending waits for the first move past 4 px to
        /// choose the gesture. The owner is the PlotView that may hold mouse capture and has to
        /// release it when the pan ends.
        /// </summary>
        private bool _linkedYPanPending;
        private bool _linkedYPanActive;
        private Point _linkedYPanLastPoint;
        private PlotView? _linkedYPanOwner;
        private const double LinkedYPanThresholdPx = 4;

        private void AttachPhaseChartVerticalPanHandlers()
        {
            // The press also arms the pan when the left region drag has marked it handled; the
            // first move then decides between the two.
            PhasePlot.RemoveHandler(PreviewMouseLeftButtonDownEvent, (MouseButtonEventHandler)PhasePlot_OnPhaseYPanPreviewLeftDown);
            // Each handler is removed before it is added, so that calling this method more than
            // once leaves exactly one subscription per event.
            PhasePlot.PreviewMouseMove -= PhasePlot_OnPhaseYPanMouseMove;
            PhasePlot.PreviewMouseLeftButtonUp -= PhasePlot_OnPhaseYPanLeftUp;
            PhasePlot.LostMouseCapture -= PhasePlot_OnPhaseYPanLostCapture;

            PhasePlot.AddHandler(PreviewMouseLeftButtonDownEvent, (MouseButtonEventHandler)PhasePlot_OnPhaseYPanPreviewLeftDown, true);
            PhasePlot.PreviewMouseMove += PhasePlot_OnPhaseYPanMouseMove;
            PhasePlot.PreviewMouseLeftButtonUp += PhasePlot_OnPhaseYPanLeftUp;
            PhasePlot.LostMouseCapture += PhasePlot_OnPhaseYPanLostCapture;
        }

        /// <summary>
        /// Arms a possible vertical pan without capturing the mouse or marking the event handled,
        /// so the region-selection press handler still gets to record its own pending drag. The pan
        /// is skipped while Alt is held, because Alt-left-drag is the phase-align gesture in noise
        /// TF mode.
        /// </summary>
        private void PhasePlot_OnPhaseYPanPreviewLeftDown(object sender, MouseButtonEventArgs e)
        {
            if (ViewModel is not { CanPhaseChartVerticalPan: true })
            {
                return;
            }

            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                return;
            }

            _linkedYPanPending = true;
            _linkedYPanActive = false;
            _linkedYPanOwner = PhasePlot;
            _linkedYPanLastPoint = e.GetPosition(PhasePlot);
        }

        /// <summary>
        /// Decides on the first significant move whether the gesture is a vertical pan, then
        /// converts each later vertical move into a pan step. Any region, Alt-align or full-sub
        /// drag that is already running takes priority and drops the pan.
        /// </summary>
        private void PhasePlot_OnPhaseYPanMouseMove(object sender, MouseEventArgs e)
        {
            if ((!_linkedYPanPending && !_linkedYPanActive) || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            if (sender is not PlotView plot || !ReferenceEquals(plot, PhasePlot))
            {
                return;
            }

            if (_phaseRegionDragging || _phaseAlignAltDragActive || _fullSubAlignDragging)
            {
                CancelLinkedYPan(false);
                return;
            }

            var p = e.GetPosition(plot);

            // Below 4 px on both axes nothing is decided yet. For example, dx=3 and dy=2 waits.
            // dx=10 and dy=5 goes to the region drag when one is armed and is dropped otherwise.
            // dx=2 and dy=9 becomes a pan. On a tie (dx equal to dy), an armed region drag wins,
            // and otherwise the pan wins.
            if (_linkedYPanPending && !_linkedYPanActive)
            {
                var dx = Math.Abs(p.X - _linkedYPanLastPoint.X);
                var dy = Math.Abs(p.Y - _linkedYPanLastPoint.Y);
                if (dy < LinkedYPanThresholdPx && dx < LinkedYPanThresholdPx)
                {
                    return;
                }

                if (CanSelectPhaseRegionOnChart() && _phaseRegionLeftDragPending && dx >= dy)
                {
                    CancelLinkedYPan(false);
                    return;
                }

                if (dy < dx)
                {
                    CancelLinkedYPan(false);
                    return;
                }

                // Taking over clears the left region pending flag, so the region handler cannot
                // later turn the same press into a selection. Capturing keeps moves coming when
                // the pointer leaves the chart.
                _linkedYPanPending = false;
                _linkedYPanActive = true;
                _linkedYPanLastPoint = p;
                _phaseRegionLeftDragPending = false;
                plot.CaptureMouse();
                e.Handled = true;
                return;
            }

            if (!_linkedYPanActive || ViewModel is not { } vm)
            {
                return;
            }

            // The delta is measured from the previous move, not from the press, so each event pans
            // only by the new movement. The height is floored at 8 px so the view model never
            // scales by a near-zero or zero chart height.
            var deltaYScreen = p.Y - _linkedYPanLastPoint.Y;
            _linkedYPanLastPoint = p;
            var heightPx = Math.Max(8.0, plot.ActualHeight);
            if (vm.TryPanPhaseChartVerticalByScreenDelta(deltaYScreen, heightPx))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Always clears pan state and releases capture. The release is marked handled only when a
        /// pan actually ran, so a plain click still reaches the other left-up handling.
        /// </summary>
        private void PhasePlot_OnPhaseYPanLeftUp(object sender, MouseButtonEventArgs e)
        {
            if (!_linkedYPanPending && !_linkedYPanActive)
            {
                return;
            }

            var wasActive = _linkedYPanActive;
            CancelLinkedYPan(true);
            if (wasActive)
            {
                e.Handled = true;
            }
        }

        private void PhasePlot_OnPhaseYPanLostCapture(object sender, MouseEventArgs e)
        {
            CancelLinkedYPan(false);
        }

        /// <summary>
        /// State is cleared before capture is released. ReleaseMouseCapture raises
        /// LostMouseCapture, which calls this method again, and that call then finds no owner and
        /// does nothing. Passing false only resets the flags, for callers where capture is already
        /// gone or belongs to another gesture.
        /// </summary>
        private void CancelLinkedYPan(bool releaseCapture)
        {
            var hadCapture = _linkedYPanOwner;
            _linkedYPanPending = false;
            _linkedYPanActive = false;
            _linkedYPanOwner = null;
            if (releaseCapture && hadCapture is not null && hadCapture.IsMouseCaptured)
            {
                hadCapture.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// The old view model is always detached first, so switching DataContext never leaves two
        /// frame subscriptions. A non-MainViewModel context just leaves the canvas cleared.
        /// </summary>
        private void OnAnalysisPlotDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            DetachLiveRtaBarCanvasHost();
            if (e.NewValue is MainViewModel vm)
            {
                AttachLiveRtaBarCanvasHost(vm);
            }
        }

        private void AttachLiveRtaBarCanvasHost(MainViewModel vm)
        {
            _attachedLiveRtaVm = vm;
            vm.LiveRtaBarCanvasFrameReady += OnLiveRtaBarCanvasFrameReady;
        }

        /// <summary>
        /// Clearing the overlay on detach keeps the last painted bars from staying on screen after
        /// their source is gone.
        /// </summary>
        private void DetachLiveRtaBarCanvasHost()
        {
            if (_attachedLiveRtaVm is null)
            {
                return;
            }

            _attachedLiveRtaVm.LiveRtaBarCanvasFrameReady -= OnLiveRtaBarCanvasFrameReady;
            _attachedLiveRtaVm = null;
            _liveRtaBarCanvasRenderer.Clear(LiveRtaBarCanvasOverlay);
        }

        /// <summary>
        /// An empty level or band array counts as "no data" and blanks the canvas instead of
        /// painting. Otherwise the frame is drawn against Plot's current geometry, and the value
        /// Render returns is passed to the diagnostics counter.
        /// </summary>
        private void OnLiveRtaBarCanvasFrameReady(LiveRtaBarCanvasFrame frame)
        {
            if (frame.LevelDb.Length == 0 || frame.Bands.Length == 0)
            {
                _liveRtaBarCanvasRenderer.Clear(LiveRtaBarCanvasOverlay);
                return;
            }

            LiveRtaRenderDiagnostics.NoteCanvasPaintMs(
                _liveRtaBarCanvasRenderer.Render(Plot, LiveRtaBarCanvasOverlay, frame));
        }

        /// <summary>
        /// The same region handlers are attached to both the preview and bubbling mouse events,
        /// with remove-then-add to prevent duplicates. Setting ContextMenu to null means that
        /// EnsurePhaseAlignContextMenu builds the menu lazily the first time it is allowed to open.
        /// </summary>
        private void AttachPhaseRegionMouseHandlers()
        {
            PhasePlot.PreviewMouseRightButtonDown -= PhasePlot_OnPreviewMouseRightButtonDown;
            PhasePlot.PreviewMouseLeftButtonDown -= PhasePlot_OnPreviewMouseLeftButtonDown;
            PhasePlot.PreviewMouseMove -= PhasePlot_OnPhaseRegionMouseMove;
            PhasePlot.PreviewMouseRightButtonUp -= PhasePlot_OnPreviewMouseRightButtonUp;
            PhasePlot.PreviewMouseLeftButtonUp -= PhasePlot_OnPreviewMouseLeftButtonUp;
            PhasePlot.MouseMove -= PhasePlot_OnPhaseRegionMouseMove;
            PhasePlot.MouseRightButtonUp -= PhasePlot_OnPreviewMouseRightButtonUp;
            PhasePlot.MouseLeftButtonUp -= PhasePlot_OnPreviewMouseLeftButtonUp;
            PhasePlot.ContextMenuOpening -= PhasePlot_OnContextMenuOpening;
            PhasePlot.LostMouseCapture -= PhasePlot_OnLostMouseCapture;
            PhasePlot.PreviewMouseWheel -= PhasePlot_OnPreviewMouseWheel;
            PhasePlot.MouseDoubleClick -= PhasePlot_OnMouseDoubleClick;

            PhasePlot.PreviewMouseRightButtonDown += PhasePlot_OnPreviewMouseRightButtonDown;
            PhasePlot.PreviewMouseLeftButtonDown += PhasePlot_OnPreviewMouseLeftButtonDown;
            PhasePlot.PreviewMouseMove += PhasePlot_OnPhaseRegionMouseMove;
            PhasePlot.PreviewMouseRightButtonUp += PhasePlot_OnPreviewMouseRightButtonUp;
            PhasePlot.PreviewMouseLeftButtonUp += PhasePlot_OnPreviewMouseLeftButtonUp;
            PhasePlot.MouseMove += PhasePlot_OnPhaseRegionMouseMove;
            PhasePlot.MouseRightButtonUp += PhasePlot_OnPreviewMouseRightButtonUp;
            PhasePlot.MouseLeftButtonUp += PhasePlot_OnPreviewMouseLeftButtonUp;
            PhasePlot.ContextMenuOpening += PhasePlot_OnContextMenuOpening;
            PhasePlot.LostMouseCapture += PhasePlot_OnLostMouseCapture;
            PhasePlot.PreviewMouseWheel += PhasePlot_OnPreviewMouseWheel;
            PhasePlot.MouseDoubleClick += PhasePlot_OnMouseDoubleClick;
            PhasePlot.ContextMenu = null;
        }

        /// <summary>
        /// Wheel input is only taken over in noise TF mode. Phase-align handling gets the first
        /// chance, with the Shift and Ctrl state, and noise TF phase handling gets the second, with
        /// the phase under the pointer. If neither accepts, the event stays unhandled and continues
        /// to the plot.
        /// </summary>
        private void PhasePlot_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (ViewModel is not { } vm || !vm.IsNoiseTfOperatorMode())
            {
                return;
            }

            if (vm.TryHandlePhaseAlignMouseWheel(
                    e.Delta,
                    Keyboard.Modifiers.HasFlag(ModifierKeys.Shift),
                    Keyboard.Modifiers.HasFlag(ModifierKeys.Control)))
            {
                e.Handled = true;
                return;
            }

            var hoverPhase = TryPhaseDegreesAtMouse(PhasePlot, e.GetPosition(PhasePlot));
            if (!vm.TryHandleNoiseTfPhaseMouseWheel(e.Delta, hoverPhase))
            {
                return;
            }

            e.Handled = true;
        }

        /// <summary>
        /// When vertical panning is available, a double click resets the noise TF phase viewport.
        /// Otherwise, only in noise TF mode, the view model may handle the click as a phase reset,
        /// and the event is marked handled only if it does.
        /// </summary>
        private void PhasePlot_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ViewModel is not { } vm)
            {
                return;
            }

            if (vm.CanPhaseChartVerticalPan)
            {
                vm.ResetNoiseTfPhaseViewport(true);
                e.Handled = true;
                return;
            }

            if (!vm.IsNoiseTfOperatorMode())
            {
                return;
            }

            if (!vm.TryHandleNoiseTfPhaseDoubleClickReset())
            {
                return;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Maps a screen point to the value on the left linear axis by inverse-transforming through
        /// the horizontal logarithmic axis. It returns null when there is no model, the plot is
        /// under 2 px on a side, either axis is missing, or the result is not finite.
        /// </summary>
        private static double? TryPhaseDegreesAtMouse(PlotView plot, Point p)
        {
            if (plot.Model is not { } model || plot.ActualWidth < 2 || plot.ActualHeight < 2)
            {
                return null;
            }

            var screenPoint = new OxyPlot.ScreenPoint(p.X, p.Y);
            var freqAxis = model.Axes.OfType<LogarithmicAxis>().FirstOrDefault(a => a.IsHorizontal());
            var phaseAxis = model.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Left);

            if (freqAxis is null || phaseAxis is null)
            {
                return null;
            }

            var point = freqAxis.InverseTransform(screenPoint.X, screenPoint.Y, phaseAxis);
            if (!double.IsFinite(point.Y))
            {
                return null;
            }

            return point.Y;
        }

        /// <summary>
        /// Losing capture ends whichever gesture was running, checked in this order: the Alt align
        /// drag is dropped, a full-sub band drag is completed at the last pointer position, and a
        /// region drag is completed with its toolbar. If only a press was pending, its flags are
        /// cleared.
        /// </summary>
        private void PhasePlot_OnLostMouseCapture(object sender, MouseEventArgs e)
        {
            CancelLinkedYPan(false);
            if (_phaseAlignAltDragActive)
            {
                _phaseAlignAltDragActive = false;
                return;
            }

            if (_fullSubAlignDragging)
            {
                CompleteFullSubAlignBandDrag(e.GetPosition(PhasePlot));
                return;
            }

            if (_phaseRegionDragging)
            {
                CompletePhaseRegionDrag(true, e.GetPosition(PhasePlot));
                return;
            }

            _fullSubAlignRightDragPending = false;
            _phaseRegionRightDragPending = false;
            _phaseRegionLeftDragPending = false;
        }

        /// <summary>
        /// The menu is suppressed outside noise TF mode and while a right-button drag is running,
        /// so that releasing the drag button does not pop up the align menu over the selection.
        /// </summary>
        private void PhasePlot_OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (ViewModel is not { } vm || !vm.IsNoiseTfOperatorMode() || _phaseRegionDragging || _fullSubAlignDragging)
            {
                e.Handled = true;
                return;
            }

            EnsurePhaseAlignContextMenu();
        }

        /// <summary>
        /// Built once and then reused. If the style resource is not found, the menu keeps the
        /// default look.
        /// </summary>
        private void EnsurePhaseAlignContextMenu()
        {
            if (PhasePlot.ContextMenu is not null)
            {
                return;
            }

            var menu = new ContextMenu
            {
                Style = TryFindResource("Safe.ChartOverlayContextMenu") as Style
            };
            menu.Items.Add(CreatePhaseAlignMenuItem("Đặt làm pha tham chiếu", nameof(ViewModels.MainViewModel.PhaseAlignSetReferenceCommand)));
            menu.Items.Add(CreatePhaseAlignMenuItem("Chỉnh pha trace này", nameof(ViewModels.MainViewModel.PhaseAlignAdjustSelectedCommand)));
            menu.Items.Add(CreatePhaseAlignMenuItem("Đặt điểm giao thoa tại đây", nameof(ViewModels.MainViewModel.PhaseAlignSetAnchorAtCursorCommand)));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreatePhaseAlignMenuItem("Reset Preview", nameof(ViewModels.MainViewModel.PhaseAlignResetPreviewCommand)));
            menu.Items.Add(CreatePhaseAlignMenuItem("Sao chép giá trị Delay Preview", nameof(ViewModels.MainViewModel.PhaseAlignCopyPreviewDelayCommand)));
            PhasePlot.ContextMenu = menu;
        }

        /// <summary>
        /// The command is chosen by name and the view model is read again at click time, so items
        /// keep working after DataContext changes. When CanExecute is false, the click does
        /// nothing. The anchor command is executed without a CanExecute check.
        /// </summary>
        private MenuItem CreatePhaseAlignMenuItem(string header, string commandName)
        {
            var item = new MenuItem { Header = header };
            if (TryFindResource("Safe.ChartOverlayMenuItem") is Style menuItemStyle)
            {
                item.Style = menuItemStyle;
            }

            item.Click += (_, _) =>
            {
                if (ViewModel is not { } vm)
                {
                    return;
                }

                switch (commandName)
                {
                    case nameof(ViewModels.MainViewModel.PhaseAlignSetReferenceCommand) when vm.PhaseAlignSetReferenceCommand.CanExecute(null):
                        vm.PhaseAlignSetReferenceCommand.Execute(null);
                        break;
                    case nameof(ViewModels.MainViewModel.PhaseAlignAdjustSelectedCommand) when vm.PhaseAlignAdjustSelectedCommand.CanExecute(null):
                        vm.PhaseAlignAdjustSelectedCommand.Execute(null);
                        break;
                    case nameof(ViewModels.MainViewModel.PhaseAlignSetAnchorAtCursorCommand):
                        vm.PhaseAlignSetAnchorAtCursorCommand.Execute(null);
                        break;
                    case nameof(ViewModels.MainViewModel.PhaseAlignResetPreviewCommand) when vm.PhaseAlignResetPreviewCommand.CanExecute(null):
                        vm.PhaseAlignResetPreviewCommand.Execute(null);
                        break;
                    case nameof(ViewModels.MainViewModel.PhaseAlignCopyPreviewDelayCommand) when vm.PhaseAlignCopyPreviewDelayCommand.CanExecute(null):
                        vm.PhaseAlignCopyPreviewDelayCommand.Execute(null);
                        break;
                }
            };

            return item;
        }

        /// <summary>
        /// Model is a dependency property on PlotView, so DependencyPropertyDescriptor is used to
        /// get a callback whenever a new model instance is assigned. If the descriptor lookup
        /// returns null, no watcher is registered.
        /// </summary>
        private static void RegisterPlotModelWatcher(PlotView plotView, EventHandler handler)
        {
            DependencyPropertyDescriptor
                .FromProperty(PlotView.ModelProperty, typeof(PlotView))
                ?.AddValueChanged(plotView, handler);
        }

        /// <summary>
        /// Re-applies the theme and subscribes to theme changes for as long as the control is
        /// loaded (Unloaded unsubscribes). It restores the manual EQ controller and the live RTA
        /// subscription if Unloaded had torn them down.
        /// </summary>
        private void OnAnalysisPlotViewLoaded(object sender, RoutedEventArgs e)
        {
            ApplyChartCursorTheme();
            Services.Ui.GalbevelThemeManager.ThemeChanged += OnChartThemeChanged;

            if (_manualEqController is null && ManualEqEditor is { } editor)
            {
                _manualEqController = new ManualEqGraphController(Plot, () => editor);
            }

            if (_attachedLiveRtaVm is null && DataContext is MainViewModel liveVm)
            {
                AttachLiveRtaBarCanvasHost(liveVm);
            }

            // When the plot well resizes, each visible overlay is placed again. The live RTA
            // canvas is stretched to Plot's new size so that bars painted against Plot's geometry
            // stay lined up.
            PlotWellGrid.SizeChanged += (_, _) =>
            {
                if (DelayFinderOverlayRoot.IsVisible)
                {
                    PlaceSweepDelayOverlayDefault();
                }

                if (RtaBandScreenshotLabelRoot.IsVisible)
                {
                    PlaceRtaBandScreenshotLabelInPlotArea();
                }

                if (RtaChartCornerControlsRoot.IsVisible)
                {
                    PlaceRtaChartCornerControlsInPlotArea();
                }

                if (_attachedLiveRtaVm?.ShowLiveRtaBarCanvasOverlay == true &&
                    LiveRtaBarCanvasOverlay.Visibility == Visibility.Visible)
                {
                    LiveRtaBarCanvasOverlay.Width = Plot.ActualWidth;
                    LiveRtaBarCanvasOverlay.Height = Plot.ActualHeight;
                }
            };
        }

        /// <summary>
        /// Together with the other Unloaded handler, this undoes what Loaded and the visibility
        /// handlers set up: the theme subscription, the Updated watcher on the plot model, and the
        /// live RTA frame subscription.
        /// </summary>
        private void OnAnalysisPlotViewUnloaded(object sender, RoutedEventArgs e)
        {
            Services.Ui.GalbevelThemeManager.ThemeChanged -= OnChartThemeChanged;
            DetachRtaBandLabelPlacementWatcher();
            DetachLiveRtaBarCanvasHost();
        }

        private void OnChartThemeChanged(object? sender, EventArgs e)
        {
            ApplyChartCursorTheme();
        }

        /// <summary>
        /// Restyles the WPF crosshair lines of both plots and the hover readout box from the
        /// current theme. It runs on Loaded and on every theme change.
        /// </summary>
        private void ApplyChartCursorTheme()
        {
            ChartCursorPresentationHelper.ApplyCrosshairStrokes(MagCrosshairVLine, MagCrosshairHLine);
            ChartCursorPresentationHelper.ApplyCrosshairStrokes(PhaseCrosshairVLine, PhaseCrosshairHLine);
            ChartCursorPresentationHelper.ApplyFixedSeamReadoutChrome(HoverReadoutRoot, HoverReadout);
        }

        /// <summary>
        /// Placement is deferred to Loaded priority, because the card has only just become visible
        /// and has not been measured. Placing it immediately would fall back to the default size.
        /// </summary>
        private void DelayFinderOverlay_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!DelayFinderOverlayRoot.IsVisible)
            {
                return;
            }

            Dispatcher.BeginInvoke(
                new Action(PlaceSweepDelayOverlayDefault),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Skips placement when the plot well is under 40 px on either side. UpdateLayout forces a
        /// measure so the card's real size can be used, with 280x118 as the fallback. The x
        /// position of 1000 Hz on the magnitude plot, or null if it cannot be found, is passed as
        /// the anchor to the placement helper, and the result becomes the card's top-left margin.
        /// </summary>
        private void PlaceSweepDelayOverlayDefault()
        {
            if (!DelayFinderOverlayRoot.IsVisible)
            {
                return;
            }

            if (PlotWellGrid.ActualWidth < 40 || PlotWellGrid.ActualHeight < 40)
            {
                return;
            }

            DelayFinderOverlayRoot.UpdateLayout();
            var cardW = DelayFinderOverlayRoot.ActualWidth > 1
                ? DelayFinderOverlayRoot.ActualWidth
                : DefaultSweepDelayOverlayWidth;
            var cardH = DelayFinderOverlayRoot.ActualHeight > 1
                ? DelayFinderOverlayRoot.ActualHeight
                : DefaultSweepDelayOverlayHeight;

            var anchorX = TryFrequencyAnchorXInPlot(Plot, SweepDelayAnchorFrequencyHz);
            var (left, top) = SweepDelayChartOverlayHelper.ComputeDefaultPlacement(
                PlotWellGrid.ActualWidth,
                PlotWellGrid.ActualHeight,
                cardW,
                cardH,
                anchorX);

            DelayFinderOverlayRoot.Margin = new Thickness(left, top, 0, 0);
        }

        /// <summary>
        /// Deferred like the other overlays. The model watcher is attached here as well, so later
        /// plot updates keep the corner controls inside the plot area.
        /// </summary>
        private void RtaChartCornerControls_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!RtaChartCornerControlsRoot.IsVisible)
            {
                return;
            }

            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    AttachRtaBandLabelPlacementWatcher();
                    PlaceRtaChartCornerControlsInPlotArea();
                }),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void RtaBandScreenshotLabel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!RtaBandScreenshotLabelRoot.IsVisible)
            {
                return;
            }

            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    AttachRtaBandLabelPlacementWatcher();
                    PlaceRtaBandScreenshotLabelInPlotArea();
                }),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Subscribes to Updated on the current magnitude model, at most once per model instance.
        /// Attaching for a different model drops the old subscription first, and a null model
        /// leaves any existing subscription in place.
        /// </summary>
        private void AttachRtaBandLabelPlacementWatcher()
        {
            var model = Plot.Model;
            if (model is null || ReferenceEquals(model, _rtaBandLabelPlotModel))
            {
                return;
            }

            DetachRtaBandLabelPlacementWatcher();
            _rtaBandLabelPlotModel = model;
            _rtaBandLabelPlotModel.Updated += OnRtaBandLabelPlotUpdated;
        }

        private void DetachRtaBandLabelPlacementWatcher()
        {
            if (_rtaBandLabelPlotModel is null)
            {
                return;
            }

            _rtaBandLabelPlotModel.Updated -= OnRtaBandLabelPlotUpdated;
            _rtaBandLabelPlotModel = null;
        }

        /// <summary>
        /// Each plot update can change the plot margins, so both bottom-right overlays are placed
        /// again while visible.
        /// </summary>
        private void OnRtaBandLabelPlotUpdated(object? sender, EventArgs e)
        {
            if (RtaBandScreenshotLabelRoot.IsVisible)
            {
                PlaceRtaBandScreenshotLabelInPlotArea();
            }

            if (RtaChartCornerControlsRoot.IsVisible)
            {
                PlaceRtaChartCornerControlsInPlotArea();
            }
        }

        private void PlaceRtaBandScreenshotLabelInPlotArea()
        {
            PlaceBottomRightOverlayInPlotArea(
                RtaBandScreenshotLabelRoot,
                DefaultRtaBandScreenshotLabelWidth,
                DefaultRtaBandScreenshotLabelHeight);
        }

        private void PlaceRtaChartCornerControlsInPlotArea()
        {
            PlaceBottomRightOverlayInPlotArea(
                RtaChartCornerControlsRoot,
                DefaultRtaChartCornerControlsWidth,
                DefaultRtaChartCornerControlsHeight);
        }

        /// <summary>
        /// Puts an overlay at the bottom-right inside the plot area of Plot. The area is read from
        /// the model's PlotMargins, or from the helper's fallback margins when Plot has no model,
        /// with a 6 px inset. Alignment is forced to Left and Top so the computed Margin works as
        /// an absolute offset from the top-left corner.
        /// </summary>
        private void PlaceBottomRightOverlayInPlotArea(
            FrameworkElement overlayRoot,
            double defaultWidth,
            double defaultHeight)
        {
            if (!overlayRoot.IsVisible)
            {
                return;
            }

            if (Plot.ActualWidth < 40 || Plot.ActualHeight < 40)
            {
                return;
            }

            overlayRoot.UpdateLayout();
            var widthPx = overlayRoot.ActualWidth > 1 ? overlayRoot.ActualWidth : defaultWidth;
            var heightPx = overlayRoot.ActualHeight > 1 ? overlayRoot.ActualHeight : defaultHeight;
            var margins = Plot.Model?.PlotMargins
                ?? ChartPlotAreaOverlayPlacementHelper.FallbackMagnitudePlotMargins;

            var (left, top) = ChartPlotAreaOverlayPlacementHelper.ComputeBottomRightInsidePlotArea(
                Plot.ActualWidth,
                Plot.ActualHeight,
                margins,
                widthPx,
                heightPx,
                inset: 6);

            overlayRoot.HorizontalAlignment = HorizontalAlignment.Left;
            overlayRoot.VerticalAlignment = VerticalAlignment.Top;
            overlayRoot.Margin = new Thickness(left, top, 0, 0);
        }

        /// <summary>
        /// Returns the screen x of a frequency on the plot's horizontal logarithmic axis. Transform
        /// also needs a y value, so the middle of the left axis range is used (for example,
        /// -180..180 gives 0), or 0 if that midpoint is not finite. Only the x result is returned,
        /// and it is null when it is not finite.
        /// </summary>
        private static double? TryFrequencyAnchorXInPlot(PlotView plotView, double frequencyHz)
        {
            var model = plotView.Model;
            if (model is null)
            {
                return null;
            }

            var freqAxis = model.Axes.OfType<LogarithmicAxis>().FirstOrDefault(a => a.IsHorizontal());
            var phaseAxis = model.Axes.OfType<LinearAxis>().FirstOrDefault(
                a => a.Position == OxyPlot.Axes.AxisPosition.Left);

            if (freqAxis is null || phaseAxis is null)
            {
                return null;
            }

            var yMid = (phaseAxis.ActualMinimum + phaseAxis.ActualMaximum) * 0.5;
            if (!double.IsFinite(yMid))
            {
                yMid = 0;
            }

            var point = freqAxis.Transform(frequencyHz, yMid, phaseAxis);

            if (!double.IsFinite(point.X))
            {
                return null;
            }

            return point.X;
        }

        /// <summary>
        /// The lambda captures this particular editor instance, so the controller keeps working
        /// with it until the next change replaces the controller. Setting the property to null
        /// leaves no controller.
        /// </summary>
        private static void OnManualEqEditorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not AnalysisPlotView view)
            {
                return;
            }

            view.DetachManualEqController();

            if (e.NewValue is ManualEqEditorViewModel editor)
            {
                view._manualEqController = new ManualEqGraphController(view.Plot, () => editor);
            }
        }

        private void DetachManualEqController()
        {
            _manualEqController?.Dispose();
            _manualEqController = null;
        }

        /// <summary>
        /// Runs every time Plot.Model changes. The work is deferred to Loaded priority so the new
        /// model is in place and laid out before invalid annotations are purged, the Updated
        /// watcher is moved to the new model, overlays are placed, and crosshair handlers are
        /// attached.
        /// </summary>
        private void AttachMagnitudeCrosshairWhenReady(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (Plot.Model is { } m)
                {
                    PurgeEmptyAxisKeyAnnotations(m);
                }

                AttachRtaBandLabelPlacementWatcher();
                if (RtaBandScreenshotLabelRoot.IsVisible)
                {
                    PlaceRtaBandScreenshotLabelInPlotArea();
                }

                if (RtaChartCornerControlsRoot.IsVisible)
                {
                    PlaceRtaChartCornerControlsInPlotArea();
                }

                AttachCrosshair(Plot, Plot.Model, ref _attachedMagModel, OnMagnitudePlotMouseMove, OnPlotMouseLeave);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Does the same for the phase plot, without the RTA overlay steps, which only apply to the
        /// magnitude plot.
        /// </summary>
        private void AttachPhaseCrosshairWhenReady(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (PhasePlot.Model is { } pm)
                {
                    PurgeEmptyAxisKeyAnnotations(pm);
                }

                AttachCrosshair(PhasePlot, PhasePlot.Model, ref _attachedPhaseModel, OnPhasePlotMouseMove, OnPlotMouseLeave);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>Removes annotations whose axis keys are empty or match no axis of the model.</summary>
        private static void PurgeEmptyAxisKeyAnnotations(PlotModel model)
        {
            // Iterates backwards so that RemoveAt does not shift the indices of annotations that
            // have not been visited yet.
            for (var i = model.Annotations.Count - 1; i >= 0; i--)
            {
                var ann = model.Annotations[i];
                if (ann is null)
                {
                    continue;
                }

                if (HasInvalidAnnotationAxisBinding(model, ann))
                {
                    model.Annotations.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// An empty key counts as invalid. A null key means the annotation uses the model's default
        /// axes and is accepted. A non-empty key has to match some axis Key exactly, with ordinal
        /// comparison.
        /// </summary>
        private static bool HasInvalidAnnotationAxisBinding(PlotModel model, Annotation ann)
        {
            if (ann.XAxisKey == string.Empty || ann.YAxisKey == string.Empty)
            {
                return true;
            }

            if (!string.IsNullOrEmpty(ann.XAxisKey)
                && model.Axes.All(a => !string.Equals(a.Key, ann.XAxisKey, StringComparison.Ordinal)))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(ann.YAxisKey)
                && model.Axes.All(a => !string.Equals(a.Key, ann.YAxisKey, StringComparison.Ordinal)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The handlers are attached to the PlotView, not to the model, so the ref field only
        /// tracks which model they were last set up for. On a new model they are removed and added
        /// again, which keeps exactly one subscription. Attaching for the same instance, or for a
        /// null model, does nothing.
        /// </summary>
        private void AttachCrosshair(
            PlotView plotView,
            PlotModel? model,
            ref PlotModel? attachedModel,
            MouseEventHandler moveHandler,
            MouseEventHandler leaveHandler)
        {
            if (model is null || ReferenceEquals(model, attachedModel))
            {
                return;
            }

            if (attachedModel is not null)
            {
                plotView.MouseMove -= moveHandler;
                plotView.MouseLeave -= leaveHandler;
            }

            attachedModel = model;
            plotView.MouseMove += moveHandler;
            plotView.MouseLeave += leaveHandler;
        }

        /// <summary>
        /// Leaving either plot clears the readout and hides the crosshairs of both plots, because
        /// they move together.
        /// </summary>
        private void OnPlotMouseLeave(object sender, MouseEventArgs e)
        {
            SetHoverReadout(string.Empty);
            HideWpfCrosshairs();
        }

        /// <summary>
        /// Builds the magnitude-plot cursor. The pointer is converted to a frequency through the
        /// axes and clamped by the display policy. The plotted magnitude is found at that
        /// frequency, and the text comes either from the live RTA readout or from the general
        /// frequency-domain readout. The horizontal line follows the curve rather than the pointer.
        /// </summary>
        private void OnMagnitudePlotMouseMove(object sender, MouseEventArgs e)
        {
            if (Plot.Model is not { } magModel)
            {
                return;
            }

            var p = e.GetPosition(Plot);
            if (Plot.ActualWidth < 2 || Plot.ActualHeight < 2)
            {
                return;
            }

            var screenPoint = new OxyPlot.ScreenPoint(p.X, p.Y);
            var freqAxis = magModel.Axes.OfType<LogarithmicAxis>().FirstOrDefault(a => a.IsHorizontal());
            var magAxis = magModel.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Left);

            if (freqAxis is null || magAxis is null)
            {
                return;
            }

            var point = freqAxis.InverseTransform(screenPoint.X, screenPoint.Y, magAxis);
            if (double.IsNaN(point.X) || double.IsNaN(point.Y))
            {
                return;
            }

            var fRaw = AudioMeasurementDisplayFrequencyPolicy.ClampCursorFrequencyHz(point.X);
            if (!double.IsFinite(fRaw))
            {
                return;
            }

            var interpMag = ChartCursorPresentationHelper.TryResolvePlottedMagnitudeAtFrequency(magModel, fRaw);
            // Outside noise TF mode, the readout also carries a signal-quality label for the
            // cursor frequency. In noise TF mode the label is left empty.
            var isNoiseTf = DataContext is MainViewModel { } quickVm && quickVm.IsNoiseTfOperatorMode();
            var signalQualityReadoutLabel = DataContext is MainViewModel { } quickVmQuality && !isNoiseTf
                ? quickVmQuality.ResolveChartCursorSignalQualityLabel(fRaw)
                : string.Empty;

            var readoutF = fRaw;
            string readoutText;

            // Outside noise TF mode, the live RTA readout may replace the frequency, the magnitude
            // and the text. For example, the frequency can be snapped to a band centre, which then
            // drives both the line positions and the readout.
            if (!isNoiseTf
                && DataContext is MainViewModel liveVm
                && liveVm.TryBuildLiveRtaSpectrumCursorReadout(
                    fRaw,
                    out var liveText,
                    out var liveSnapF,
                    out var liveMag))
            {
                readoutF = liveSnapF;
                interpMag = liveMag;
                readoutText = liveText;
            }
            else
            {
                // The vertical position is passed as a 0..1 fraction of the plot well height:
                // y=150 in a 300 px well gives 0.5. If the well is not measured, NaN is passed.
                var plotHeight = PlotWellGrid.ActualHeight;
                var relY = plotHeight > 1 ? p.Y / plotHeight : double.NaN;
                readoutText = ChartCursorPresentationHelper.BuildFrequencyDomainReadout(
                    readoutF,
                    interpMag,
                    magModel,
                    PhasePlot.Model,
                    includePhase: true,
                    signalQualityLabel: signalQualityReadoutLabel,
                    isNoiseTfMode: isNoiseTf,
                    cursorOnPhasePlot: false,
                    magPlotRelativeYFromTop01: relY);
            }

            // The horizontal line sits at the magnitude found on the curve at that frequency. If
            // that value, or its screen position, is not finite, the line stays at the pointer's
            // y.
            var cursorY = p.Y;
            if (double.IsFinite(interpMag))
            {
                var magY = magAxis.Transform(interpMag);
                if (double.IsFinite(magY))
                {
                    cursorY = magY;
                }
            }

            // With band snapping on, the vertical line moves to the snapped frequency's x instead
            // of the pointer's x.
            var snapOn = DataContext is MainViewModel { LiveRtaSpectrumCursorSnapToBands: true } snapVm;
            if (snapOn && double.IsFinite(readoutF))
            {
                var snappedX = freqAxis.Transform(readoutF);
                if (double.IsFinite(snappedX))
                {
                    p = new Point(snappedX, p.Y);
                }
            }

            // The hover readout goes through the throttled path, because mouse moves arrive far
            // faster than the text needs to refresh.
            ShowMagCrosshair(p.X, cursorY);
            SyncVerticalCrosshairWpf(readoutF);
            UpdateHoverReadout(readoutText);
        }

        /// <summary>
        /// The phase-plot counterpart. The crosshair stays at the pointer, the magnitude for the
        /// readout comes from the magnitude plot's series titled "Measured", and the readout is
        /// built with the cursor marked as on the phase plot and with no relative y.
        /// </summary>
        private void OnPhasePlotMouseMove(object sender, MouseEventArgs e)
        {
            if (PhasePlot.Model is not { } phaseModel)
            {
                return;
            }

            var p = e.GetPosition(PhasePlot);
            if (PhasePlot.ActualWidth < 2 || PhasePlot.ActualHeight < 2)
            {
                return;
            }

            var screenPoint = new OxyPlot.ScreenPoint(p.X, p.Y);
            var freqAxis = phaseModel.Axes.OfType<LogarithmicAxis>().FirstOrDefault(a => a.IsHorizontal());
            var phaseAxis = phaseModel.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Left);

            if (freqAxis is null || phaseAxis is null)
            {
                return;
            }

            var point = freqAxis.InverseTransform(screenPoint.X, screenPoint.Y, phaseAxis);
            if (double.IsNaN(point.X) || double.IsNaN(point.Y))
            {
                return;
            }

            var fRaw = AudioMeasurementDisplayFrequencyPolicy.ClampCursorFrequencyHz(point.X);
            if (!double.IsFinite(fRaw))
            {
                return;
            }

            ShowPhaseCrosshair(p.X, p.Y);
            SyncVerticalCrosshairWpf(fRaw);

            var interpMag = ChartCursorPresentationHelper.TryInterpolateLineSeriesY(Plot.Model, "Measured", fRaw);
            var isNoiseTf = DataContext is MainViewModel { } vm && vm.IsNoiseTfOperatorMode();
            var signalQualityReadoutLabel = DataContext is MainViewModel { } vmQuality && !isNoiseTf
                ? vmQuality.ResolveChartCursorSignalQualityLabel(fRaw)
                : string.Empty;
            UpdateHoverReadout(
                ChartCursorPresentationHelper.BuildFrequencyDomainReadout(
                    fRaw,
                    interpMag,
                    Plot.Model,
                    phaseModel,
                    includePhase: true,
                    signalQualityLabel: signalQualityReadoutLabel,
                    isNoiseTfMode: isNoiseTf,
                    cursorOnPhasePlot: true,
                    magPlotRelativeYFromTop01: double.NaN));
        }

        private void ShowMagCrosshair(double x, double y)
        {
            MagCrosshairOverlay.Visibility = Visibility.Visible;
            PositionCrosshairLines(MagCrosshairVLine, MagCrosshairHLine, PlotWellGrid.ActualWidth, PlotWellGrid.ActualHeight, x, y);
        }

        private void ShowPhaseCrosshair(double x, double y)
        {
            PhaseCrosshairOverlay.Visibility = Visibility.Visible;
            PositionCrosshairLines(PhaseCrosshairVLine, PhaseCrosshairHLine, PhasePlotGrid.ActualWidth, PhasePlotGrid.ActualHeight, x, y);
        }

        /// <summary>
        /// The vertical line spans the full height and the horizontal line the full width of the
        /// given size. Both lines cross at (x, y).
        /// </summary>
        private static void PositionCrosshairLines(Line verticalLine, Line horizontalLine, double width, double height, double x, double y)
        {
            verticalLine.X1 = x;
            verticalLine.X2 = x;
            verticalLine.Y1 = 0;
            verticalLine.Y2 = height;

            horizontalLine.X1 = 0;
            horizontalLine.X2 = width;
            horizontalLine.Y1 = y;
            horizontalLine.Y2 = y;
        }

        /// <summary>
        /// Moves the vertical line on both plots to the same frequency's x, so hovering either
        /// chart marks that frequency on both. The magnitude line only moves while its overlay is
        /// shown. The phase overlay is made visible so that its vertical line appears, and its
        /// horizontal line is left where it was.
        /// </summary>
        private void SyncVerticalCrosshairWpf(double frequencyHz)
        {
            var magX = TryFrequencyAnchorXInPlot(Plot, frequencyHz);
            if (magX is { } mx && MagCrosshairOverlay.Visibility == Visibility.Visible)
            {
                MagCrosshairVLine.X1 = mx;
                MagCrosshairVLine.X2 = mx;
            }

            var phaseX = TryFrequencyAnchorXInPlot(PhasePlot, frequencyHz);
            if (phaseX is not { } px || PhasePlotGrid.ActualHeight < 2)
            {
                return;
            }

            if (PhaseCrosshairOverlay.Visibility != Visibility.Visible)
            {
                PhaseCrosshairOverlay.Visibility = Visibility.Visible;
            }

            PhaseCrosshairVLine.X1 = px;
            PhaseCrosshairVLine.X2 = px;
            PhaseCrosshairVLine.Y1 = 0;
            PhaseCrosshairVLine.Y2 = PhasePlotGrid.ActualHeight;
        }

        private void HideWpfCrosshairs()
        {
            MagCrosshairOverlay.Visibility = Visibility.Collapsed;
            PhaseCrosshairOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Throttle state for the readout: when the text was last applied, in TickCount64
        /// milliseconds, and what that text was.
        /// </summary>
        private long _lastHoverHeavyUpdateTicks;
        private const int HoverReadoutHeavyIntervalMs = 16;
        private string? _lastHoverReadoutText;

        /// <summary>
        /// Repeats of the same text within 16 ms are dropped, and any different text is applied at
        /// once. For example, the same text 10 ms after the last update is skipped, while the same
        /// text 20 ms later, or new text at 5 ms, is applied.
        /// </summary>
        private void UpdateHoverReadout(string text)
        {
            var now = Environment.TickCount64;
            if (string.Equals(text, _lastHoverReadoutText, StringComparison.Ordinal)
                && now - _lastHoverHeavyUpdateTicks < HoverReadoutHeavyIntervalMs)
            {
                return;
            }

            _lastHoverHeavyUpdateTicks = now;
            SetHoverReadout(text);
        }

        private static string BuildCombinedHoverReadout(double frequencyHz, double magnitudeDb, PlotModel? magModel, PlotModel? phaseModel)
        {
            return ChartCursorPresentationHelper.BuildFrequencyDomainReadout(
                frequencyHz,
                magnitudeDb,
                magModel,
                phaseModel,
                includePhase: true,
                signalQualityLabel: null,
                isNoiseTfMode: false,
                cursorOnPhasePlot: false,
                magPlotRelativeYFromTop01: double.NaN);
        }

        /// <summary>
        /// Blank or whitespace text hides the readout box and resets the stored text to null. This
        /// makes sure the next non-empty text is applied without waiting for the throttle.
        /// </summary>
        private void SetHoverReadout(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                HoverReadoutRoot.Visibility = Visibility.Collapsed;
                HoverReadout.Text = string.Empty;
                _lastHoverReadoutText = null;
                return;
            }

            HoverReadout.Text = text;
            HoverReadoutRoot.Visibility = Visibility.Visible;
            _lastHoverReadoutText = text;
        }

        internal static double ComputeHoverReadoutLeft(
            double anchorX,
            double readoutWidth,
            double plotWidth,
            double edgeMargin)
        {
            return ChartCursorPresentationHelper.ComputeHoverReadoutLeft(anchorX, readoutWidth, plotWidth, edgeMargin);
        }

        private static double TryInterpolateSeriesY(PlotModel model, string seriesTitle, double frequencyHz)
        {
            return ChartCursorPresentationHelper.TryInterpolateLineSeriesY(model, seriesTitle, frequencyHz);
        }

        /// <summary>
        /// Null whenever DataContext is not a MainViewModel, which is why each handler checks it
        /// before use.
        /// </summary>
        private MainViewModel? ViewModel => DataContext as MainViewModel;

        /// <summary>
        /// Region selection works on the phase chart outside noise TF mode, where the right button
        /// belongs to the full-sub band drag and the phase-align context menu.
        /// </summary>
        private bool CanSelectPhaseRegionOnChart() => ViewModel is { } vm && !vm.IsNoiseTfOperatorMode();

        /// <summary>
        /// In region-selection mode, the press records the start and its frequency, captures the
        /// mouse and is marked handled. If not, but a full-sub band selection is allowed, it
        /// records a pending full-sub drag and captures the mouse without marking the event
        /// handled. A drag only starts once the pointer moves past the threshold.
        /// </summary>
        private void PhasePlot_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (CanSelectPhaseRegionOnChart())
            {
                _phaseRegionRightDragPending = true;
                _phaseRegionLeftDragPending = false;
                _phaseRegionRightDragStartPoint = e.GetPosition(PhasePlot);
                _phaseRegionDragStartHz = TryFrequencyAtMouse(PhasePlot, _phaseRegionRightDragStartPoint);
                PhasePlot.CaptureMouse();
                e.Handled = true;
                return;
            }

            if (ViewModel?.CanFullSubPhaseAlignBandSelect() == true)
            {
                _fullSubAlignRightDragPending = true;
                _fullSubAlignDragging = false;
                _fullSubAlignRightDragStartPoint = e.GetPosition(PhasePlot);
                _fullSubAlignDragStartHz = TryFrequencyAtMouse(PhasePlot, _fullSubAlignRightDragStartPoint);
                PhasePlot.CaptureMouse();
            }
        }

        /// <summary>
        /// In noise TF mode with an align preview active, Alt+left press starts the Alt align drag
        /// at once and cancels any left region press. Otherwise, with region selection allowed, it
        /// records a pending left region drag the same way the right button does.
        /// </summary>
        private void PhasePlot_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ViewModel is { } vm
                && vm.IsNoiseTfOperatorMode()
                && vm.IsPhaseAlignPreviewActive
                && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                _phaseAlignAltDragActive = true;
                _phaseAlignAltDragLastPoint = e.GetPosition(PhasePlot);
                _phaseRegionLeftDragPending = false;
                PhasePlot.CaptureMouse();
                e.Handled = true;
                return;
            }

            if (!CanSelectPhaseRegionOnChart())
            {
                return;
            }

            _phaseRegionLeftDragPending = true;
            _phaseRegionRightDragPending = false;
            _phaseRegionLeftDragStartPoint = e.GetPosition(PhasePlot);
            _phaseRegionDragStartHz = TryFrequencyAtMouse(PhasePlot, _phaseRegionLeftDragStartPoint);
            PhasePlot.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Runs through the gesture stages in order. The Alt drag sends horizontal deltas and
        /// returns. In noise TF mode the cursor frequency is sent to the view model. A pending
        /// full-sub press starts, or continues, the band drag and returns. Pending region presses
        /// past 6 px start the drag. Finally, an active region drag stretches its rectangle to the
        /// cursor.
        /// </summary>
        private void PhasePlot_OnPhaseRegionMouseMove(object sender, MouseEventArgs e)
        {
            if (_phaseAlignAltDragActive && e.LeftButton == MouseButtonState.Pressed && ViewModel is { } altVm)
            {
                var posAlt = e.GetPosition(PhasePlot);
                var deltaX = posAlt.X - _phaseAlignAltDragLastPoint.X;
                _phaseAlignAltDragLastPoint = posAlt;
                if (altVm.TryHandlePhaseAlignAltDrag(deltaX))
                {
                    e.Handled = true;
                }

                return;
            }

            if (ViewModel is { } cursorVm && cursorVm.IsNoiseTfOperatorMode())
            {
                var cursorF = TryFrequencyAtMouse(PhasePlot, e.GetPosition(PhasePlot));
                if (double.IsFinite(cursorF))
                {
                    cursorVm.UpdatePhaseAlignCursorFrequency(cursorF);
                }
            }

            if (_fullSubAlignRightDragPending
                && e.RightButton == MouseButtonState.Pressed
                && !_fullSubAlignDragging
                && ViewModel is { } subVm
                && subVm.CanFullSubPhaseAlignBandSelect())
            {
                var posSub = e.GetPosition(PhasePlot);
                if (Math.Abs(posSub.X - _fullSubAlignRightDragStartPoint.X) > FullSubAlignDragThresholdPx
                    || Math.Abs(posSub.Y - _fullSubAlignRightDragStartPoint.Y) > FullSubAlignDragThresholdPx)
                {
                    _fullSubAlignRightDragPending = false;
                    _fullSubAlignDragging = true;
                    // If the press landed outside the axes, its frequency was NaN, so the start is
                    // converted again from the stored press point before the view model is told
                    // the drag has begun.
                    if (!double.IsFinite(_fullSubAlignDragStartHz))
                    {
                        _fullSubAlignDragStartHz = TryFrequencyAtMouse(PhasePlot, _fullSubAlignRightDragStartPoint);
                    }

                    subVm.BeginFullSubAlignBandDrag(_fullSubAlignDragStartHz);
                    e.Handled = true;
                }
            }

            if (_fullSubAlignDragging && e.RightButton == MouseButtonState.Pressed && ViewModel is { } fullSubVm)
            {
                var fullSubHz = TryFrequencyAtMouse(PhasePlot, e.GetPosition(PhasePlot));
                if (double.IsFinite(fullSubHz))
                {
                    fullSubVm.UpdateFullSubAlignBandDrag(_fullSubAlignDragStartHz, fullSubHz);
                }

                e.Handled = true;
                return;
            }

            if (_phaseRegionRightDragPending
                && e.RightButton == MouseButtonState.Pressed
                && !_phaseRegionDragging
                && PhasePlot.Model is { } pendingModel)
            {
                var posPend = e.GetPosition(PhasePlot);
                if (Math.Abs(posPend.X - _phaseRegionRightDragStartPoint.X) > PhaseRegionDragThresholdPx
                    || Math.Abs(posPend.Y - _phaseRegionRightDragStartPoint.Y) > PhaseRegionDragThresholdPx)
                {
                    _phaseRegionRightDragPending = false;
                    BeginPhaseRegionDrag(pendingModel, PhasePlot, _phaseRegionRightDragStartPoint);
                    e.Handled = true;
                }
            }

            if (_phaseRegionLeftDragPending
                && e.LeftButton == MouseButtonState.Pressed
                && !_phaseRegionDragging
                && PhasePlot.Model is { } leftPendingModel)
            {
                var posLeftPend = e.GetPosition(PhasePlot);
                if (Math.Abs(posLeftPend.X - _phaseRegionLeftDragStartPoint.X) > PhaseRegionDragThresholdPx
                    || Math.Abs(posLeftPend.Y - _phaseRegionLeftDragStartPoint.Y) > PhaseRegionDragThresholdPx)
                {
                    _phaseRegionLeftDragPending = false;
                    BeginPhaseRegionDrag(leftPendingModel, PhasePlot, _phaseRegionLeftDragStartPoint);
                    e.Handled = true;
                }
            }

            if (!_phaseRegionDragging || _phaseRegionDragAnnotation == null)
            {
                return;
            }

            var f = TryFrequencyAtMouse(PhasePlot, e.GetPosition(PhasePlot));
            if (!double.IsFinite(f))
            {
                return;
            }

            // The rectangle always spans from the lower to the higher frequency, whichever way the
            // pointer moves. For example, a start at 200 Hz with the cursor at 80 Hz gives
            // 80..200. A non-finite cursor frequency leaves the rectangle unchanged.
            var x0 = Math.Min(_phaseRegionDragStartHz, f);
            var x1 = Math.Max(_phaseRegionDragStartHz, f);
            _phaseRegionDragAnnotation.MinimumX = x0;
            _phaseRegionDragAnnotation.MaximumX = x1;
            UpdatePhaseRegionDragLabel(PhasePlot.Model, x0, x1);

            PhasePlot.Model?.InvalidatePlot(false);
            e.Handled = true;
        }

        /// <summary>
        /// A running full-sub drag is completed at the release point. A full-sub press that never
        /// became a drag is dropped. A region drag is completed with its toolbar, and a region
        /// press without a drag only releases capture.
        /// </summary>
        private void PhasePlot_OnPreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_fullSubAlignDragging)
            {
                CompleteFullSubAlignBandDrag(e.GetPosition(PhasePlot));
                e.Handled = true;
                return;
            }

            if (_fullSubAlignRightDragPending)
            {
                _fullSubAlignRightDragPending = false;
                ReleasePhaseRegionMouseCaptureIfNeeded();
                return;
            }

            if (_phaseRegionDragging)
            {
                CompletePhaseRegionDrag(true, e.GetPosition(PhasePlot));
                e.Handled = true;
            }
            else
            {
                _phaseRegionRightDragPending = false;
                ReleasePhaseRegionMouseCaptureIfNeeded();
            }
        }

        /// <summary>
        /// State is cleared before capture is released, so the LostMouseCapture that the release
        /// raises sees no active drag and does not complete it a second time. If either end
        /// frequency is not finite, the view model is asked to cancel instead of complete.
        /// </summary>
        private void CompleteFullSubAlignBandDrag(Point releasePos)
        {
            var wasDragging = _fullSubAlignDragging;
            _fullSubAlignDragging = false;
            _fullSubAlignRightDragPending = false;
            ReleasePhaseRegionMouseCaptureIfNeeded();

            if (!wasDragging || ViewModel is not { } vm)
            {
                return;
            }

            var hz = TryFrequencyAtMouse(PhasePlot, releasePos);
            if (!double.IsFinite(hz) || !double.IsFinite(_fullSubAlignDragStartHz))
            {
                vm.CancelFullSubAlignBandDrag();
                return;
            }

            vm.CompleteFullSubAlignBandDrag(_fullSubAlignDragStartHz, hz);
        }

        /// <summary>
        /// Ends the Alt align drag or the region drag. A left press that never moved past the
        /// threshold only releases capture, without selecting anything.
        /// </summary>
        private void PhasePlot_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_phaseAlignAltDragActive)
            {
                _phaseAlignAltDragActive = false;
                ReleasePhaseRegionMouseCaptureIfNeeded();
                e.Handled = true;
                return;
            }

            if (_phaseRegionDragging)
            {
                CompletePhaseRegionDrag(true, e.GetPosition(PhasePlot));
                e.Handled = true;
            }
            else
            {
                _phaseRegionLeftDragPending = false;
                ReleasePhaseRegionMouseCaptureIfNeeded();
            }
        }

        private void ReleasePhaseRegionMouseCaptureIfNeeded()
        {
            if (PhasePlot.IsMouseCaptured)
            {
                PhasePlot.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Starts a region drag from the press point's frequency, and does nothing if that
        /// frequency is not finite. Any existing region overlay is removed, and a zero-width
        /// rectangle is added at the start frequency. It covers the factory's y range and uses the
        /// stacked phase chart's axes, and it gets a Hz label. Mouse moves then widen the
        /// rectangle.
        /// </summary>
        private void BeginPhaseRegionDrag(PlotModel model, PlotView plotView, Point mousePos)
        {
            var f = TryFrequencyAtMouse(plotView, mousePos);
            if (!double.IsFinite(f))
            {
                return;
            }

            _phaseRegionDragging = true;
            _phaseRegionDragStartHz = f;
            // The toolbar of the previous region goes while the new one is drawn.
            ViewModel?.HidePhaseRegionMiniToolbar();

            // Only one region overlay exists at a time: the previous selection is removed before
            // the new rectangle is added.
            AnalysisPlotFactory.RemovePhaseRegionOverlay(model);

            var (y0, y1) = AnalysisPlotFactory.ResolvePhaseRegionAnnotationYRange(model);
            _phaseRegionDragAnnotation = new RectangleAnnotation
            {
                Tag = "phase_region_overlay",
                Layer = AnnotationLayer.AboveSeries,
                MinimumX = f,
                MaximumX = f,
                MinimumY = y0,
                MaximumY = y1,
                Fill = OxyPlot.OxyColor.FromArgb(64, 0, 212, 255),
                Stroke = OxyPlot.OxyColor.FromArgb(200, 0, 212, 255),
                StrokeThickness = 1
            };
            AnalysisPlotFactory.BindStackedPhaseChartAnnotationAxes(_phaseRegionDragAnnotation);
            model.Annotations.Add(_phaseRegionDragAnnotation);
            UpdatePhaseRegionDragLabel(model, f, f);

            plotView.CaptureMouse();
        }

        /// <summary>
        /// Removes the temporary rectangle and label, and passes the span to the view model only if
        /// it is wider than 1 Hz. A span of 500 to 500.8 Hz is treated as a click and discarded.
        /// The release point is passed only when the toolbar is to be shown.
        /// </summary>
        private void CompletePhaseRegionDrag(bool showMiniToolbar, Point releasePos)
        {
            _phaseRegionDragging = false;
            _phaseRegionRightDragPending = false;
            _phaseRegionLeftDragPending = false;
            ReleasePhaseRegionMouseCaptureIfNeeded();

            if (_phaseRegionDragAnnotation != null && PhasePlot.Model is { } model)
            {
                var x0 = _phaseRegionDragAnnotation.MinimumX;
                var x1 = _phaseRegionDragAnnotation.MaximumX;
                model.Annotations.Remove(_phaseRegionDragAnnotation);
                _phaseRegionDragAnnotation = null;
                RemovePhaseRegionDragLabel(model);
                model.InvalidatePlot(false);

                if (Math.Abs(x1 - x0) > 1)
                {
                    if (x0 > x1)
                    {
                        var t = x1;
                        x1 = x0;
                        x0 = t;
                    }

                    ViewModel?.SetPhaseRegionFromChart(x0, x1, showMiniToolbar, showMiniToolbar ? releasePos : null);
                }
            }
            else if (_phaseRegionRightDragPending)
            {
                _phaseRegionRightDragPending = false;
            }
        }

        /// <summary>
        /// Orders the bounds and rounds them to whole hertz: 63.4 and 125.7 become "63 Hz – 126
        /// Hz".
        /// </summary>
        private static string FormatPhaseRegionHzLabel(double lowHz, double highHz)
        {
            if (lowHz > highHz)
            {
                (lowHz, highHz) = (highHz, lowHz);
            }

            return $"{lowHz:0} Hz – {highHz:0} Hz";
        }

        /// <summary>
        /// Replaces any existing drag label with a new one centred at the arithmetic midpoint in Hz
        /// and sitting on the top edge of the region's y range. Non-finite bounds leave no label at
        /// all.
        /// </summary>
        private void UpdatePhaseRegionDragLabel(PlotModel? model, double lowHz, double highHz)
        {
            if (model is null)
            {
                return;
            }

            RemovePhaseRegionDragLabel(model);
            if (!double.IsFinite(lowHz) || !double.IsFinite(highHz))
            {
                return;
            }

            var x0 = Math.Min(lowHz, highHz);
            var x1 = Math.Max(lowHz, highHz);
            var (_, yTop) = AnalysisPlotFactory.ResolvePhaseRegionAnnotationYRange(model);
            var text = FormatPhaseRegionHzLabel(x0, x1);
            _phaseRegionDragLabelAnnotation = new TextAnnotation
            {
                Tag = TagPhaseRegionDragLabel,
                Text = text,
                Layer = AnnotationLayer.AboveSeries,
                TextPosition = new OxyPlot.DataPoint((x0 + x1) / 2, yTop),
                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Center,
                TextVerticalAlignment = OxyPlot.VerticalAlignment.Bottom,
                FontSize = 11,
                TextColor = OxyPlot.OxyColor.FromArgb(255, 0, 212, 255),
                Stroke = OxyPlot.OxyColors.Transparent,
                Background = OxyPlot.OxyColor.FromArgb(210, 18, 24, 36),
                Padding = new OxyPlot.OxyThickness(4, 2, 4, 2),
            };
            AnalysisPlotFactory.BindStackedPhaseChartAnnotationAxes(_phaseRegionDragLabelAnnotation);
            model.Annotations.Add(_phaseRegionDragLabelAnnotation);
        }

        /// <summary>
        /// Removes every annotation carrying the label tag, not only the tracked one, so a stray
        /// label can never stay behind.
        /// </summary>
        private void RemovePhaseRegionDragLabel(PlotModel model)
        {
            for (var i = model.Annotations.Count - 1; i >= 0; i--)
            {
                if (Equals(model.Annotations[i].Tag, TagPhaseRegionDragLabel))
                {
                    model.Annotations.RemoveAt(i);
                }
            }

            _phaseRegionDragLabelAnnotation = null;
        }

        /// <summary>
        /// Converts a screen point to a frequency in Hz. The keyed axes are preferred, and the
        /// method falls back to the first horizontal logarithmic axis and the left linear axis. It
        /// returns NaN when there is no model or either axis is missing, and callers check the
        /// result with double.IsFinite.
        /// </summary>
        private static double TryFrequencyAtMouse(PlotView plotView, Point p)
        {
            if (plotView.Model is not { } model)
            {
                return double.NaN;
            }

            var screenPoint = new OxyPlot.ScreenPoint(p.X, p.Y);
            var freqAxis = model.Axes.OfType<LogarithmicAxis>().FirstOrDefault(a => a.Key == "__galbevel_analysis_phase_freq__")
                ?? model.Axes.OfType<LogarithmicAxis>().FirstOrDefault(a => a.IsHorizontal());
            var phaseAxis = model.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Key == "__galbevel_phase_axis__")
                ?? model.Axes.OfType<LinearAxis>().FirstOrDefault(
                    a => a.Position == OxyPlot.Axes.AxisPosition.Left);

            if (freqAxis is null || phaseAxis is null)
            {
                return double.NaN;
            }

            var point = freqAxis.InverseTransform(screenPoint.X, screenPoint.Y, phaseAxis);
            return point.X;
        }
    }
}
