/*
 * Holds the one-line status texts and view state for the automatic FIR panel as fields, from which
 * the CommunityToolkit generator builds public properties that raise change notifications. The
 * text lines start empty, so bound views show nothing until code assigns them. The chart mode
 * starts at its enum default, and the preview-quality flag starts false.
 */
using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>P0-1: Delayゲート判定の一次所見1行（見出し直下・Diagnostics全体挿入より前）</summary>
        [ObservableProperty]
        private string _autoFirDelayGateStatusLine = "";

        /// <summary>位相改善プレビューの所見（位相見出し直下）</summary>
        [ObservableProperty]
        private string _autoFirPhaseImprovementStatusLine = "";

        /// <summary>Txt・Convolution 保存の一次所見1行（Safety 見出し直下）</summary>
        [ObservableProperty]
        private string _autoFirExportStatusLine = "";

        /// <summary>推奨アクション1行（写像・Export直前）</summary>
        [ObservableProperty]
        private string _autoFirUserSummaryLine = "";

        /// <summary>P1-3: 改善確認グラフ表示モード（測定·改善·差分）</summary>
        [ObservableProperty]
        private AutoFirPhaseChartViewMode _autoFirPhaseChartViewMode;

        /// <summary>P1-1: Phase preview の平滑化危険側を再計算トリガに渡してよいか（格子品質）</summary>
        [ObservableProperty]
        private bool _autoFirPreviewQualityPass;

        /// <summary>
        /// Unlike the other status lines, this badge starts as "IDLE" rather than empty. Its
        /// generated CompactPhaseToolsStatusBadge property notifies the view only when a different
        /// string is assigned.
        /// </summary>
        [ObservableProperty]
        private string _compactPhaseToolsStatusBadge = "IDLE";
    }
}
