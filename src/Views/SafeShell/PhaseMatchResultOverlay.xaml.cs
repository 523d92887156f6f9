/*
 * Shows a result card on a canvas that fills the control, placed at the left/top stored in
 * MainViewModel or centered when either value is NaN. The control subscribes to the view model's
 * PropertyChanged. When visibility or position changes, it replays a fade-in or ends any drag,
 * then resizes the canvas and re-places the card. Pressing the header starts a drag that moves the
 * card by the mouse offset, clamped inside an edge margin, and writes each new position back to
 * the view model. A double-click recenters the card and a press on CloseButton closes it. Hit
 * testing reports the control itself only inside the card's rectangle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using MineLix.Services.Audio;
using MineLix.ViewModels;

namespace MineLix.Views.SafeShell;

public partial class PhaseMatchResultOverlay : UserControl
{
    /// <summary>
    /// Minimum gap kept between the card and each canvas edge by SetCardPosition.
    /// </summary>
    private const double EdgeMargin = 8;

    /// <summary>
    /// True only between a header press that starts a drag and EndDrag; mouse moves are ignored
    /// otherwise.
    /// </summary>
    private bool _isDragging;
    /// <summary>
    /// Mouse and card coordinates taken at the press, so each move applies the total offset since
    /// the press rather than an incremental step.
    /// </summary>
    private Point _dragStartMouse;
    private double _dragStartLeft;
    private double _dragStartTop;

    public PhaseMatchResultOverlay()
    {
        InitializeComponent();
        // Sizes are zero before load, so placement is redone once the control is laid out.
        Loaded += OnLoaded;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        SyncCanvasSizeAndPosition();
    }

    private void Root_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        SyncCanvasSizeAndPosition();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the previous view model keeps a single live subscription.
        if (e.OldValue is MainViewModel oldVm)
        {
            oldVm.PropertyChanged -= ViewModel_OnPropertyChanged;
        }

        if (e.NewValue is MainViewModel newVm)
        {
            newVm.PropertyChanged += ViewModel_OnPropertyChanged;
        }

        SyncCanvasSizeAndPosition();
    }

    private void ViewModel_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three properties affect visibility or placement; all other changes are
        // ignored.
        if (e.PropertyName != nameof(MainViewModel.IsPhaseMatchResultOverlayVisible)
            && e.PropertyName != nameof(MainViewModel.PhaseMatchOverlayLeft)
            && e.PropertyName != nameof(MainViewModel.PhaseMatchOverlayTop))
        {
            return;
        }

        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        // Any of the three properties arriving while visible replays the fade, not only the
        // visibility change; hiding releases a drag still in progress.
        if (vm.IsPhaseMatchResultOverlayVisible)
        {
            PlayShowAnimation();
        }
        else
        {
            EndDrag();
        }

        SyncCanvasSizeAndPosition();
    }

    private void SyncCanvasSizeAndPosition()
    {
        // The canvas takes the control's actual size so centering and clamping use the visible
        // area.
        OverlayCanvas.Width = ActualWidth;
        OverlayCanvas.Height = ActualHeight;
        ApplyCardPosition();
    }

    private void Header_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Checked first so a press on the close button runs the close command and never starts a
        // drag.
        if (IsCloseButtonSource(e.OriginalSource))
        {
            if (DataContext is MainViewModel vm)
            {
                vm.ClosePhaseMatchResultOverlayCommand.Execute(null);
            }

            e.Handled = true;
            return;
        }

        // ApplyCardPosition re-reads the view model after the reset, centering the card if either
        // stored value is NaN.
        if (e.ClickCount >= 2)
        {
            if (DataContext is MainViewModel vm2)
            {
                vm2.ResetPhaseMatchOverlayCenter();
            }

            ApplyCardPosition();
            e.Handled = true;
            return;
        }

        // Canvas.Left/Top are NaN until the card has been placed, and a NaN start position would
        // make every computed move NaN.
        EnsureCardCanvasPosition();
        _isDragging = true;
        _dragStartMouse = e.GetPosition(OverlayCanvas);
        _dragStartLeft = Canvas.GetLeft(CardBorder);
        _dragStartTop = Canvas.GetTop(CardBorder);
        // Capture keeps moves arriving when the pointer leaves the header, and the lost-capture
        // handler ends the drag if capture is taken away.
        DragHandleBorder.CaptureMouse();
        DragHandleBorder.LostMouseCapture += DragHandleBorder_OnLostMouseCapture;
        ZenveTecDiag.Log("[PhaseMatchOverlay] dragStart");
        e.Handled = true;
    }

    private void Header_OnMouseMove(object sender, MouseEventArgs e)
    {
        // The button check stops movement if the button-up was missed.
        if (!_isDragging || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        Point p = e.GetPosition(OverlayCanvas);
        // Example: press at (100,50) with the card at (200,80), mouse now at (130,40), giving dx
        // 30, dy -10 and a target of (230,70) before clamping.
        double dx = p.X - _dragStartMouse.X;
        double dy = p.Y - _dragStartMouse.Y;
        double newLeft = _dragStartLeft + dx;
        double newTop = _dragStartTop + dy;

        SetCardPosition(newLeft, newTop, persist: true);
        e.Handled = true;
    }

    private void Header_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDragging)
        {
            return;
        }

        EndDrag(e);
    }

    /// <summary>
    /// Reached from button-up, lost capture or hiding; the guard makes repeated calls harmless.
    /// </summary>
    private void EndDrag(MouseButtonEventArgs? e = null)
    {
        if (!_isDragging)
        {
            return;
        }

        _isDragging = false;
        // Unsubscribed before releasing capture, because ReleaseMouseCapture raises
        // LostMouseCapture, which would otherwise re-enter here.
        DragHandleBorder.LostMouseCapture -= DragHandleBorder_OnLostMouseCapture;
        if (DragHandleBorder.IsMouseCaptured)
        {
            DragHandleBorder.ReleaseMouseCapture();
        }

        double left = Canvas.GetLeft(CardBorder);
        double top = Canvas.GetTop(CardBorder);
        ZenveTecDiag.Log($"[PhaseMatchOverlay] drag left={left:0.#} top={top:0.#}");
        ZenveTecDiag.Log("[PhaseMatchOverlay] dragEnd");

        if (e != null)
        {
            e.Handled = true;
        }
    }

    private void DragHandleBorder_OnLostMouseCapture(object? sender, MouseEventArgs e)
    {
        // The handler removes itself so it fires at most once per drag.
        DragHandleBorder.LostMouseCapture -= DragHandleBorder_OnLostMouseCapture;
        EndDrag();
    }

    private static bool IsCloseButtonSource(object? source)
    {
        // Walks visual parents from the clicked element, so text or icons inside the button also
        // count; only a Button named CloseButton matches.
        for (DependencyObject? d = source as DependencyObject; d != null; d = VisualTreeHelper.GetParent(d))
        {
            if (d is Button button && button.Name == "CloseButton")
            {
                return true;
            }
        }

        return false;
    }

    private void ApplyCardPosition()
    {
        // Nothing is placed while hidden.
        if (DataContext is not MainViewModel vm || !vm.IsPhaseMatchResultOverlayVisible)
        {
            return;
        }

        if (OverlayCanvas.ActualWidth < 1 || OverlayCanvas.ActualHeight < 1)
        {
            // Without real sizes, centering and clamping would be wrong, so placement is retried
            // at Loaded priority.
            Dispatcher.BeginInvoke(SyncCanvasSizeAndPosition, System.Windows.Threading.DispatcherPriority.Loaded);
            return;
        }

        // Forces a measure so the card's ActualWidth/ActualHeight are current right after it
        // becomes visible.
        CardBorder.UpdateLayout();
        if (CardBorder.ActualWidth < 1 || CardBorder.ActualHeight < 1)
        {
            Dispatcher.BeginInvoke(SyncCanvasSizeAndPosition, System.Windows.Threading.DispatcherPriority.Loaded);
            return;
        }

        double left;
        double top;
        // NaN marks the centered state. Example: canvas 800×600 and card 300×200 give left 250 and
        // top 200.
        if (double.IsNaN(vm.PhaseMatchOverlayLeft) || double.IsNaN(vm.PhaseMatchOverlayTop))
        {
            left = (OverlayCanvas.ActualWidth - CardBorder.ActualWidth) * 0.5;
            top = (OverlayCanvas.ActualHeight - CardBorder.ActualHeight) * 0.5;
        }
        else
        {
            left = vm.PhaseMatchOverlayLeft;
            top = vm.PhaseMatchOverlayTop;
        }

        // Not persisted, so a derived centered position does not overwrite the NaN state in the
        // view model.
        SetCardPosition(left, top, persist: false);
    }

    private void EnsureCardCanvasPosition()
    {
        if (double.IsNaN(Canvas.GetLeft(CardBorder)) || double.IsNaN(Canvas.GetTop(CardBorder)))
        {
            ApplyCardPosition();
        }
    }

    private void SetCardPosition(double left, double top, bool persist)
    {
        // Flooring the maximum at EdgeMargin keeps Clamp's minimum no greater than its maximum.
        // Example: canvas 800 and card 300 give maxLeft 492, so 600 becomes 492; a card of 850
        // gives -58, floored to 8.
        double maxLeft = Math.Max(EdgeMargin, OverlayCanvas.ActualWidth - CardBorder.ActualWidth - EdgeMargin);
        double maxTop = Math.Max(EdgeMargin, OverlayCanvas.ActualHeight - CardBorder.ActualHeight - EdgeMargin);

        left = Math.Clamp(left, EdgeMargin, maxLeft);
        top = Math.Clamp(top, EdgeMargin, maxTop);

        Canvas.SetLeft(CardBorder, left);
        Canvas.SetTop(CardBorder, top);

        if (persist && DataContext is MainViewModel vm)
        {
            vm.SetPhaseMatchOverlayPosition(left, top);
        }
    }

    private void PlayShowAnimation()
    {
        // An active animation overrides the local Opacity, so it is cleared before the start value
        // is set; the card then eases from 0.92 to 1 over 160 ms.
        CardBorder.BeginAnimation(OpacityProperty, null);
        CardBorder.Opacity = 0.92;
        var anim = new System.Windows.Media.Animation.DoubleAnimation(0.92, 1, TimeSpan.FromMilliseconds(160))
        {
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
            }
        };
        CardBorder.BeginAnimation(OpacityProperty, anim);
    }

    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
    {
        // Returning null means the control itself reports no hit while hidden or unmeasured.
        if (DataContext is not MainViewModel vm || !vm.IsPhaseMatchResultOverlayVisible)
        {
            return null;
        }

        if (CardBorder.ActualWidth < 1 || CardBorder.ActualHeight < 1)
        {
            return null;
        }

        double left = Canvas.GetLeft(CardBorder);
        double top = Canvas.GetTop(CardBorder);
        // An unset NaN coordinate is treated as 0; edges of the card rectangle count as inside.
        if (double.IsNaN(left))
        {
            left = 0;
        }

        if (double.IsNaN(top))
        {
            top = 0;
        }

        Point p = hitTestParameters.HitPoint;
        if (p.X < left || p.Y < top
            || p.X > left + CardBorder.ActualWidth
            || p.Y > top + CardBorder.ActualHeight)
        {
            return null;
        }

        return base.HitTestCore(hitTestParameters);
    }
}
