/*
 * Keeps a result card at a position inside a canvas that is sized to this control. The card can be
 * dragged by its title bar. _cardLeft and _cardTop hold the position, with NaN meaning unset.
 * Every placement goes through ApplyCardPosition, which clamps the position into the canvas
 * margins and stores the clamped value back. When the view model shows the overlay, the card goes
 * to the top-right default unless the user has moved it. When it hides, any drag ends and the
 * stored position is cleared, so the next opening starts from the default again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MineLix.ViewModels;

namespace MineLix.Views.SafeShell;

/// <summary>
/// 풀 서브 위상 정렬 결과 팝업. 제목바를 잡고 캔버스 내에서 자유 이동.
/// 처음 열릴 때는 오른쪽 상단 기본 위치, 사용자가 옮기면 그 위치 유지.
/// </summary>
public partial class FullSubPhaseAlignResultOverlay : UserControl
{
    /// <summary>
    /// Gap kept between the card and each canvas edge when clamping.
    /// </summary>
    private const double EdgeMargin = 8.0;

    private bool _isDragging;
    private Point _dragStartMouse;
    private double _dragStartLeft;
    private double _dragStartTop;
    /// <summary>
    /// Set when a drag starts and cleared on double-click or hide. While it is false, size syncs
    /// reset the card to the default position.
    /// </summary>
    private bool _hasUserPosition;
    /// <summary>사용자 이동/기본 배치로 확정된 카드 왼쪽 기준 좌표.</summary>
    private double _cardLeft = double.NaN;
    private double _cardTop = double.NaN;

    public FullSubPhaseAlignResultOverlay()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        DataContextChanged += OnDataContextChanged;
        // The clamp bounds depend on the card size, so a resize re-clamps the current position.
        CardBorder.SizeChanged += (_, _) =>
        {
            ApplyCardPosition();
        };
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
        // Moves the subscription from the old view model to the new one, so only the current view
        // model drives visibility.
        if (e.OldValue is MainViewModel oldVm)
            oldVm.PropertyChanged -= ViewModel_OnPropertyChanged;
        if (e.NewValue is MainViewModel newVm)
            newVm.PropertyChanged += ViewModel_OnPropertyChanged;
        SyncCanvasSizeAndPosition();
    }

    private void ViewModel_OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.IsFullSubPhaseAlignOverlayVisible))
            return;
        if (DataContext is MainViewModel vm && vm.IsFullSubPhaseAlignOverlayVisible)
        {
            if (!_hasUserPosition)
                PlaceDefaultPosition();
            SyncCanvasSizeAndPosition();
        }
        else
        {
            EndDrag();
            _hasUserPosition = false;
            _cardLeft = double.NaN;
            _cardTop = double.NaN;
        }
    }

    private void SyncCanvasSizeAndPosition()
    {
        // The canvas is matched to the control so that clamping and default placement use the
        // whole area.
        OverlayCanvas.Width = ActualWidth;
        OverlayCanvas.Height = ActualHeight;
        if (!_hasUserPosition || double.IsNaN(_cardLeft) || double.IsNaN(_cardTop))
            PlaceDefaultPosition();
        ApplyCardPosition();
    }

    /// <summary>우측 상단 기본 위치.</summary>
    private void PlaceDefaultPosition()
    {
        // Forces a layout pass so ActualWidth reflects the card's content. Before the card is
        // measured, 320 is assumed.
        CardBorder.UpdateLayout();
        double cardW = CardBorder.ActualWidth > 1
            ? CardBorder.ActualWidth
            : 320;
        double canvasW = ActualWidth > 1 ? ActualWidth : OverlayCanvas.Width;
        // This is also true when canvasW is NaN. In that case the position stays as it was, and if
        // it is still NaN, ApplyCardPosition does nothing.
        if (!(canvasW > 1))
            return;
        // Example: canvas 1000 and card 320 give left 664. Canvas 300 gives Math.Max(8, -36),
        // which is 8.
        _cardLeft = Math.Max(EdgeMargin, canvasW - cardW - 16.0);
        _cardTop = 48;
    }

    private void ApplyCardPosition()
    {
        if (double.IsNaN(_cardLeft) || double.IsNaN(_cardTop))
            return;
        double left = _cardLeft;
        double top = _cardTop;
        Clamp(ref left, ref top);
        Canvas.SetLeft(CardBorder, left);
        Canvas.SetTop(CardBorder, top);
        // Writing back the clamped value keeps a drag past an edge from leaving the stored
        // position off-canvas.
        _cardLeft = left;
        _cardTop = top;
    }

    // ---- 드래그 (제목바) ----

    private void Header_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // 닫기 버튼은 드래그 시작 없이 (OriginalSource 부모 트리에서 Button.Name 검사)
        if (IsCloseButtonSource(e.OriginalSource))
            return;
        // A double-click drops the user position and puts the card back at the default.
        if (e.ClickCount >= 2)
        {
            // 더블클릭: 첫 열림 위치로 리셋
            _hasUserPosition = false;
            PlaceDefaultPosition();
            ApplyCardPosition();
            e.Handled = true;
            return;
        }
        _isDragging = true;
        _hasUserPosition = true;
        // Canvas.GetLeft and GetTop return NaN if they were never set, so NaN is treated as 0.
        _dragStartMouse = e.GetPosition(OverlayCanvas);
        _dragStartLeft = Canvas.GetLeft(CardBorder);
        _dragStartTop = Canvas.GetTop(CardBorder);
        if (double.IsNaN(_dragStartLeft))
            _dragStartLeft = 0;
        if (double.IsNaN(_dragStartTop))
            _dragStartTop = 0;
        // Capturing the mouse keeps move and button-up events coming after the pointer leaves the
        // header.
        DragHandleBorder.CaptureMouse();
        e.Handled = true;
    }

    private void Header_OnMouseMove(object sender, MouseEventArgs e)
    {
        // Moves that arrive with the left button released are ignored but do not end the drag.
        if (!_isDragging || e.LeftButton != MouseButtonState.Pressed)
            return;
        var mousePos = e.GetPosition(OverlayCanvas);
        // The offset is measured from the drag start rather than from the last move, so clamping
        // at an edge does not build up error.
        double newLeft = _dragStartLeft + (mousePos.X - _dragStartMouse.X);
        double newTop = _dragStartTop + (mousePos.Y - _dragStartMouse.Y);
        _cardLeft = newLeft;
        _cardTop = newTop;
        ApplyCardPosition();
        e.Handled = true;
    }

    private void Header_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDragging)
            return;
        EndDrag();
        e.Handled = true;
    }

    private void EndDrag()
    {
        if (!_isDragging)
            return;
        _isDragging = false;
        if (DragHandleBorder.IsMouseCaptured)
            DragHandleBorder.ReleaseMouseCapture();
    }

    private void Clamp(ref double left, ref double top)
    {
        // Example: canvas 800 and card 320 allow left from 8 to 472. A card wider than the canvas
        // pins left at 8.
        double cw = OverlayCanvas.ActualWidth > 1 ? OverlayCanvas.ActualWidth : ActualWidth;
        double ch = OverlayCanvas.ActualHeight > 1 ? OverlayCanvas.ActualHeight : ActualHeight;
        double w = CardBorder.ActualWidth > 1 ? CardBorder.ActualWidth : 320;
        double h = CardBorder.ActualHeight > 1 ? CardBorder.ActualHeight : 200;
        // Clamping is skipped until the canvas has a real size.
        if (!(cw > 1) || !(ch > 1))
            return;
        left = Math.Clamp(left, EdgeMargin, Math.Max(EdgeMargin, cw - w - EdgeMargin));
        top = Math.Clamp(top, EdgeMargin, Math.Max(EdgeMargin, ch - h - EdgeMargin));
    }

    private static bool IsCloseButtonSource(object? source)
    {
        // Walks up the visual parents from the click source and reports true if any ancestor is a
        // Button named CloseButton.
        var d = source as DependencyObject;
        while (d != null)
        {
            if (d is Button b && b.Name == "CloseButton")
                return true;
            d = VisualTreeHelper.GetParent(d);
        }
        return false;
    }
}
