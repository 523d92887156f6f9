/*
 * Exports the Auto EQ wizard's current plan as a PEQ list file pack and exposes the export state
 * to the UI. A context is assembled from the wizard session, its snapshot and the target curve
 * manager. The export gate checks that context for the command's CanExecute and checks a new one
 * again when the command runs. After the user picks a location, the export service writes the pack
 * and the plan fingerprint is compared with the one taken before writing. The last export folder,
 * time and fingerprint are saved, and the bound properties raised, only after both steps succeed.
 */
using System;
using System.IO;
using Microsoft.Win32;
using MineLix.Models.AutoEq;
using MineLix.Services;
using MineLix.Services.Analysis.AutoEq;
using CommunityToolkit.Mvvm.Input;

namespace MineLix.ViewModels;

/// <summary>Auto EQ wizard PEQ export.</summary>
public partial class MainViewModel
{
    /// <summary>
    /// Builds a fresh context on every read, so the value reflects the session as it is now. The UI
    /// only sees changes when NotifyAutoEqExportUiChanged raises this property.
    /// </summary>
    public bool CanAutoEqWizardExportPeqList => AutoEqPeqExportGate.CanExport(BuildAutoEqPeqExportContext());

    /// <summary>
    /// DALVEVO KEQ export stays locked; the format is device-packed.
    /// </summary>
    public bool CanAutoEqWizardExportKeq => false;

    public string AutoEqWizardExportKeqLabel => "DALVEVO KEQ Locked";

    public string AutoEqWizardExportKeqTooltip =>
        "Direct KEQ export is locked. DALVEVO KEQ format is device-packed/encrypted. Export PEQ list instead.";

    public string AutoEqWizardExportPeqListTooltip => "Export Auto EQ filters as JSON/CSV/TXT for manual DSP/DALVEVO entry.";

    /// <summary>
    /// Null until an export has been recorded, which also hides the line through
    /// ShowAutoEqWizardLastExportLine. A missing folder or fingerprint shows as a dash, and the UTC
    /// time is shown as local short date and time.
    /// </summary>
    public string? AutoEqWizardLastExportLine
    {
        get
        {
            if (_autoEqWizardSession.LastPeqExportAtUtc is not { } at)
                return null;
            var folder = _autoEqWizardSession.LastPeqExportFolder ?? "—";
            var fp = _autoEqWizardSession.LastPeqExportFingerprint ?? "—";
            return $"Last export: {at.ToLocalTime():g} · {folder} · fp {fp}";
        }
    }

    public bool ShowAutoEqWizardLastExportLine => AutoEqWizardLastExportLine != null;

    /// <summary>
    /// Captures the plan, its invalidation flag and both fingerprints at call time; solver options
    /// are always new defaults.
    /// </summary>
    private AutoEqPeqExportContext BuildAutoEqPeqExportContext()
    {
        return new AutoEqPeqExportContext
        {
            Plan = _autoEqWizardSession.CurrentPlan,
            PlanInvalidated = _autoEqWizardSession.AutoEqPlanInvalidated,
            CurrentSessionFingerprint = _autoEqWizardSnapshot.SessionFingerprint,
            CurrentTargetFingerprint = _autoEqTargetCurveManager.BuildTargetFingerprint(),
            TargetName = _autoEqTargetCurveManager.CurrentTarget?.Name,
            SolverOptions = new AutoEqSolverOptions()
        };
    }

    [RelayCommand(CanExecute = nameof(CanAutoEqWizardExportPeqList))]
    private void AutoEqWizardExportPeqList()
    {
        var context = BuildAutoEqPeqExportContext();
        // Validated again here because the session may have changed since CanExecute was last
        // evaluated.
        if (!AutoEqPeqExportGate.TryValidate(context, out var blockReason, out _))
        {
            PushToast(blockReason ?? "Cannot export Auto EQ plan.");
            return;
        }

        // One timestamp feeds both the suggested file name and the export service, so the two
        // agree.
        var exportedAtUtc = DateTime.UtcNow;
        var stem = AutoEqPeqExportService.BuildFileStem(SessionName, exportedAtUtc);
        var dialog = new SaveFileDialog
        {
            Title = "Export Auto EQ PEQ list",
            Filter = "Auto EQ JSON (*.peq.json)|*.peq.json",
            DefaultExt = "peq.json",
            AddExtension = true,
            FileName = $"{stem}.peq.json",
            InitialDirectory = _autoEqWizardSession.LastPeqExportFolder ?? AutoEqPeqExportService.DefaultExportDirectory
        };

        // A cancelled or closed dialog ends the command without a toast.
        if (dialog.ShowDialog() != true)
            return;

        var exportFolder = Path.GetDirectoryName(dialog.FileName);
        if (string.IsNullOrWhiteSpace(exportFolder))
        {
            PushToast("Invalid export folder.");
            return;
        }

        // Fingerprint taken before writing. If the session's current plan differs afterwards, the
        // export is reported as aborted and the last-export record is left unchanged.
        var planFingerprintBefore = context.Plan!.PlanFingerprint;
        var result = _autoEqPeqExportService.TryExportPack(context, exportFolder, SessionName, exportedAtUtc);
        if (!result.Success)
        {
            PushToast(result.BlockReason ?? "Export failed.");
            return;
        }

        if (!string.Equals(_autoEqWizardSession.CurrentPlan?.PlanFingerprint, planFingerprintBefore, StringComparison.Ordinal))
        {
            PushToast("Export aborted — plan changed during export.");
            return;
        }

        _autoEqWizardSession.LastPeqExportFolder = result.ExportFolder;
        _autoEqWizardSession.LastPeqExportAtUtc = result.ExportedAtUtc;
        _autoEqWizardSession.LastPeqExportFingerprint = result.ExportFingerprint;
        NotifyAutoEqExportUiChanged();
        PushToast("Auto EQ PEQ list exported.");
    }

    private void NotifyAutoEqExportUiChanged()
    {
        OnPropertyChanged(nameof(CanAutoEqWizardExportPeqList));
        OnPropertyChanged(nameof(AutoEqWizardLastExportLine));
        OnPropertyChanged(nameof(ShowAutoEqWizardLastExportLine));
        AutoEqWizardExportPeqListCommand.NotifyCanExecuteChanged();
    }
}
