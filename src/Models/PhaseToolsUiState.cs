using CommunityToolkit.Mvvm.ComponentModel;

namespace MineLix.Models;

/// <summary>
/// Воркбенч фаза — статусная строка и мини-тулбар (без модальных панелей).
/// </summary>
public sealed partial class PhaseToolsUiState : ObservableObject
{
    /// <summary>Есть ли завершённое измерение (магнитуда+фаза).</summary>
    [ObservableProperty]
    private bool _hasMeasurement;

    /// <summary>Выбран ли регион на графике фазы.</summary>
    [ObservableProperty]
    private bool _hasRegion;

    /// <summary>Идёт ли измерение (Measure).</summary>
    [ObservableProperty]
    private bool _isMeasuring;

    /// <summary>Доверие к задержке превью / корректировке.</summary>
    [ObservableProperty]
    private bool _isTrusted;

    /// <summary>Низкая когерентность в выбранном регионе.</summary>
    [ObservableProperty]
    private bool _isLowCorr;

    /// <summary>Слот AutoPhase не заблокирован (данные + не занято).</summary>
    [ObservableProperty]
    private bool _canAutoPhase;

    /// <summary>Слот AutoFir не заблокирован (регион + фаза + не занято).</summary>
    [ObservableProperty]
    private bool _canAutoFir;

    /// <summary>AutoFir можно экспортировать (trusted delay + не low coh).</summary>
    [ObservableProperty]
    private bool _canAutoFirExport;

    /// <summary>Слот Restore не заблокирован (есть чистка или в очереди копий).</summary>
    [ObservableProperty]
    private bool _canRestore;

    /// <summary>Слот полярности не заблокирован.</summary>
    [ObservableProperty]
    private bool _canPolarity;

    /// <summary>Строка статуса (IDLE / BUSY / PHASE OK / …).</summary>
    [ObservableProperty]
    private string _statusBadge = "IDLE";

    /// <summary>Подсказка под статусом на воркбенче.</summary>
    [ObservableProperty]
    private string _statusTooltip =
        "Run Measure with Magnitude + Phase to enable Phase Tools.";

    /// <summary>Регион F0 → F1 (custom или driver-safe default).</summary>
    [ObservableProperty]
    private string _regionLine = "— Hz → — Hz";

    /// <summary>Строка задержки (численное значение).</summary>
    [ObservableProperty]
    private string _delayLine = "—";

    /// <summary>fine / coarse-fallback / latency-only.</summary>
    [ObservableProperty]
    private string _modeLine = "—";

    /// <summary>Строка когерентности / углов фазы в регионе.</summary>
    [ObservableProperty]
    private string _cohLine = "—";

    /// <summary>Длительная операция / очередь копий — слоты не пересчитываем вслепую.</summary>
    [ObservableProperty]
    private string _busyText = string.Empty;

    /// <summary>Краткий итог AutoPhase — видно в toolbar и модальном.</summary>
    [ObservableProperty]
    private string _autoPhaseResultLine = string.Empty;

    /// <summary>Прозрачность плашки AutoPhase (fade после завершения).</summary>
    [ObservableProperty]
    private double _autoPhaseResultOpacity;

    /// <summary>Reduced opacity when a global operation is busy.</summary>
    [ObservableProperty]
    private double _panelOpacity = 1.0;

    /// <summary>Полупрозрачность мини-тулбара вне hover.</summary>
    [ObservableProperty]
    private double _miniToolbarOpacity;

    /// <summary>Hit-test мини-тулбара; отключён пока BUSY — кнопки не кликабельны.</summary>
    [ObservableProperty]
    private bool _miniToolbarHitTestVisible;
}
