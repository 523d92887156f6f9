/*
 * Exposes the phase-align preview state held in _phaseAlignPreview as bindable properties: anchor
 * frequency, the adjusted trace's preview delay, trace names, phase-difference and status text,
 * and the gates for the preview commands. The anchor setter validates its input, stores it in the
 * shared state and calls NotifyPhaseAlignPreviewUiChanged. The text getters recompute their anchor
 * or band evaluation on every read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using MineLix.Models;
using MineLix.Services.Ui;

namespace MineLix.ViewModels
{
    public partial class MainViewModel
    {
        public PhaseAlignPreviewState PhaseAlignPreview => _phaseAlignPreview;

        public bool IsPhaseAlignPreviewActive => _phaseAlignPreview.IsActive;

        public double PhaseAlignAnchorFrequencyHz
        {
            get => _phaseAlignPreview.AnchorFrequencyHz;
            set
            {
                // A non-finite or non-positive value falls back to 80 Hz; for example, -5 is
                // stored as 80. A change smaller than 1e-9 is ignored, so it causes no
                // notification.
                var next = double.IsFinite(value) && value > 0d ? value : 80d;
                if (Math.Abs(_phaseAlignPreview.AnchorFrequencyHz - next) < 1e-9)
                {
                    return;
                }

                _phaseAlignPreview.AnchorFrequencyHz = next;
                OnPropertyChanged(nameof(PhaseAlignAnchorFrequencyHz));
                NotifyPhaseAlignPreviewUiChanged();
            }
        }

        /// <summary>
        /// Reads 0 when no trace is chosen for adjustment; otherwise it returns that trace's delay
        /// from the preview state.
        /// </summary>
        public double PhaseAlignPreviewDelayMs
        {
            get
            {
                if (!_phaseAlignPreview.AdjustedTraceId.HasValue)
                {
                    return 0d;
                }

                return _phaseAlignPreview.GetPreviewDelayMs(_phaseAlignPreview.AdjustedTraceId.Value);
            }
        }

        public string PhaseAlignReferenceName =>
            FormatPhaseAlignTraceName(_phaseAlignPreview.ReferenceTraceId);

        public string PhaseAlignAdjustName =>
            FormatPhaseAlignTraceName(_phaseAlignPreview.AdjustedTraceId);

        public string PhaseAlignPreviewDelayText =>
            PhaseAlignPreviewPolicy.FormatPreviewDelayMs(PhaseAlignPreviewDelayMs);

        /// <summary>
        /// Uses invariant culture and always shows the sign. For example, 12.34 becomes "+12.3°"
        /// and exactly 0 becomes "0.0°". Without data or a finite value, it shows "--".
        /// </summary>
        public string PhaseAlignPhaseDifferenceText
        {
            get
            {
                var evaluation = ResolvePhaseAlignAnchorEvaluation();
                return evaluation.HasData && double.IsFinite(evaluation.PhaseDifferenceDeg)
                    ? FormattableString.Invariant($"{evaluation.PhaseDifferenceDeg:+0.0;-0.0;0.0}°")
                    : "--";
            }
        }

        public string PhaseAlignStatusText
        {
            get
            {
                var evaluation = ResolvePhaseAlignAnchorEvaluation();
                return evaluation.HasData
                    ? evaluation.StatusText
                    : "Chưa có Reference";
            }
        }

        public string PhaseAlignBandEvaluationText
        {
            get
            {
                var evaluation = ResolvePhaseAlignBandEvaluation();
                return evaluation.HasData ? evaluation.StatusText : string.Empty;
            }
        }

        /// <summary>
        /// Returns empty unless ShowPhaseAlignPreviewOverlay is true. Otherwise it joins the
        /// summary lines with the platform newline.
        /// </summary>
        public string PhaseAlignOverlayText
        {
            get
            {
                if (!ShowPhaseAlignPreviewOverlay)
                {
                    return string.Empty;
                }

                var lines = new[]
                {
                    "PHASE ALIGN PREVIEW",
                    "Reference: " + PhaseAlignReferenceName,
                    "Adjust: " + PhaseAlignAdjustName,
                    $"Anchor: {PhaseAlignAnchorFrequencyHz:0} Hz",
                    "Preview: " + PhaseAlignPreviewDelayText,
                    "ΔPhase: " + PhaseAlignPhaseDifferenceText,
                    PhaseAlignStatusText,
                    "← → delay (cả dải) · Shift+← → giao thoa · Ctrl tinh",
                    "Preview chỉ so pha, chưa áp dụng DSP.",
                };

                return string.Join(Environment.NewLine, lines);
            }
        }

        public bool ShowPhaseAlignPreviewOverlay => false;

        public bool CanPhaseAlignSetReference => IsNoiseTfOperatorMode();

        public bool CanPhaseAlignAdjustSelected => IsNoiseTfOperatorMode();

        /// <summary>
        /// Reset needs pink-noise TF operator mode, plus either an active preview or a delay of at
        /// least 1e-6 ms.
        /// </summary>
        public bool CanPhaseAlignResetPreview =>
            IsNoiseTfOperatorMode()
            && (_phaseAlignPreview.IsActive || Math.Abs(PhaseAlignPreviewDelayMs) >= 1e-6);

        /// <summary>Copying needs a preview delay of at least 1e-6 ms in pink-noise TF operator mode.</summary>
        public bool CanPhaseAlignCopyPreviewDelay =>
            IsNoiseTfOperatorMode() && Math.Abs(PhaseAlignPreviewDelayMs) >= 1e-6;
    }
}
