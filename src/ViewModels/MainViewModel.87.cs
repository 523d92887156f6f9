using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Resources;
using MineLix.Services;
using MineLix.Services.Analysis.Dsp;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Probe;
using MineLix.Services.Txt;
using MineLix.Services.Diagnostics;
using MineLix.Services.Html;
using MineLix.Services.Profile;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>
        /// The toolkit generates a public property named after each field without the underscore,
        /// such as ShowAutoFirExportWarning; renaming a field renames that property and silently
        /// breaks string-based XAML bindings.
        /// </summary>
        [ObservableProperty]
        private bool _showAutoFirExportWarning;

        [ObservableProperty]
        private string _autoFirWideBandWarningLine;

        /// <summary>
        /// Visibility for the wide-band line is a separate property with no notification link to
        /// the text above, so both must be set together.
        /// </summary>
        [ObservableProperty]
        private bool _showAutoFirWideBandWarning;

        [ObservableProperty]
        private string _autoFirMagnitudeSafetyBadge;

        /// <summary>P0-1: Delayゲート判定の一次所見1行（見出し直下・Diagnostics全体挿入より前）</summary>
        [ObservableProperty]
        private string _autoFirDelayGateStatusLine;

        [ObservableProperty]
        private string _autoFirMagnitudeStatusLine;

        /// <summary>位相改善プレビューの所見（位相見出し直下）</summary>
        [ObservableProperty]
        private string _autoFirPhaseImprovementStatusLine;

        [ObservableProperty]
        private string _autoFirPhasePreviewStatusLine;

        /// <summary>Txt・Convolution 保存の一次所見1行（Safety 見出し直下）</summary>
        [ObservableProperty]
        private string _autoFirExportStatusLine;

        /// <summary>推奨アクション1行（写像・Export直前）</summary>
        [ObservableProperty]
        private string _autoFirUserSummaryLine;

        /// <summary>P1-3: 改善確認グラフ表示モード（測定·改善·差分）</summary>
        [ObservableProperty]
        private AutoFirPhaseChartViewMode _autoFirPhaseChartViewMode;

        /// <summary>P1-1: Phase preview の平滑化危険側を再計算トリガに渡してよいか（格子品質）</summary>
        [ObservableProperty]
        private bool _autoFirPreviewQualityPass;

        [ObservableProperty]
        private string _compactPhaseToolsRegionLine;

        [ObservableProperty]
        private string _compactPhaseToolsDelayLine;

        [ObservableProperty]
        private string _compactPhaseToolsCohLine;

        /// <summary>
        /// Badge text and its tooltip below are independent properties; update them as a pair.
        /// </summary>
        [ObservableProperty]
        private string _compactPhaseToolsStatusBadge;

        [ObservableProperty]
        private string _compactPhaseToolsStatusTooltip;

        [ObservableProperty]
        private string _compactAutoPhaseResultLine;

        /// <inheritdoc cref="PinkNoiseMode"/>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PinkNoiseStatusLine))]
        private PinkNoiseMode _selectedPinkNoiseMode;

        /// <inheritdoc cref="PinkRtaCaptureMode"/>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PinkRtaCaptureStatusLine))]
        private PinkRtaCaptureMode _selectedPinkRtaCaptureMode;

        /// <summary>Input 入力ゲージ〜ピンク帯の staleness・ConvCtl 前提ヒント（Pink RTA 補助）。</summary>
        [ObservableProperty]
        private string _pinkRtaCaptureStatusLine;

        /// <summary>Best polarity（改善優先の極性）確度。<see cref="CorrelationPolarityConfidenceDescriptor"/></summary>
        [ObservableProperty]
        private string _operatorPolarityConfidenceLine;

        /// <summary>相関 vs 聴感統合の信頼色。<see cref="OperatorResultPolarityHint.PrimaryCorrelationBandLabel"/></summary>
        [ObservableProperty]
        private string _operatorCorrelationTrustLine;

        /// <summary>
        /// Unlike the pink-noise selectors above, the operator polarity lines carry no dependent
        /// notifications; each one is raised only when assigned directly.
        /// </summary>
        [ObservableProperty]
        private string _operatorLastStablePolarityLine;

        /// <summary>自動極性×聴感が噛み合わないとき。<see cref="OperatorResultPolarityHint.AutomatedVsAudibleMismatchBrief"/></summary>
        [ObservableProperty]
        private string _operatorPolarityWarningLine;

        /// <summary><see cref="OperatorPolarityWarningLine"/> が非空かつ Combined が強いとき。</summary>
        [ObservableProperty]
        private bool _showOperatorPolarityWarning;

        /// <summary><see cref="OperatorCorrelationTrustLine"/> より大きい見出し行。一覧の短い極性ラベルは <see cref="OperatorPolarityTooltip"/>。</summary>
        [ObservableProperty]
        private string _operatorPolarityRowLabel;

        [ObservableProperty]
        private string _operatorPolarityTooltip;

        /// <summary>
        /// Setting the message also raises change notifications for CanSaveRoomAverage and
        /// HasRoomEqMeasurement, so controls bound to them re-evaluate; drop either attribute and
        /// those bindings go stale whenever only the message changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSaveRoomAverage))]
        [NotifyPropertyChangedFor(nameof(HasRoomEqMeasurement))]
        private string _roomEqStatusMessage;
    }
}
