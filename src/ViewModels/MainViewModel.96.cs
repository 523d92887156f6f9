using System;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Series = OxyPlot.Series.Series;
using MineLix.Diagnostics;
using MineLix.Dsp;
using MineLix.Dsp.Fir;
using MineLix.Dsp.DelayAlignment;
using MineLix.Dsp.SumCorrection;
using MineLix.Dsp.GalbevelEQ;
using MineLix.Integrations.DalvevoDsp;
using MineLix.Measurement;
using MineLix.Services;
using MineLix.Targets;
using MineLix.Views;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// The toolkit generates a command property for each [RelayCommand] method, dropping any
    /// "Async" suffix, so this one binds as ExportCsvCommand. Task-returning methods get an async
    /// command that, by default, reports it cannot execute while a run is still pending.
    /// </summary>
    [RelayCommand] private async Task ExportCsvAsync() => await Workflow.ExportCsvAsync();
    [RelayCommand] private async Task ExportJsonAsync() => await Workflow.ExportJsonAsync();
    [RelayCommand] private async Task ExportHtmlReportAsync() => await Workflow.ExportHtmlReportAsync();
    [RelayCommand] private void ExportChartPng() => Workflow.ExportChartPng();
    /// <summary>
    /// The Task is returned without awaiting; the generated async command still observes its
    /// completion and any exception.
    /// </summary>
    [RelayCommand] private Task SaveWorkspaceTemplateAsync() => Workflow.SaveWorkspaceTemplateAsync();
    [RelayCommand] private Task LoadWorkspaceTemplateAsync() => Workflow.LoadWorkspaceTemplateAsync();
    [RelayCommand]
    private void ApplyWorkspaceTemplatePreset(string? presetKey)
    {
        // A null, unknown or empty key makes TryParse fail and the click does nothing. Numeric
        // strings also parse, even ones matching no defined member.
        if (!Enum.TryParse<WorkspaceTemplatePreset>(presetKey, ignoreCase: true, out var preset))
        {
            return;
        }

        _workingTemplatePreset = preset;
        // A built-in preset does not come from a file, so the file path is cleared. The status
        // update below then describes the preset.
        _currentWorkspaceTemplatePath = null;
        // This runs after both fields are set so the status reads the new values.
        UpdateWorkspaceTemplateStatus();
        AddLog($"已載入模板：{GetWorkspaceTemplatePresetLabel(preset)}。");
    }

    [RelayCommand] private void ClearSpectrogram() => Workflow.ClearSpectrogram();
    [RelayCommand] private void RefreshWaterfallDecay() => Workflow.RefreshWaterfallDecay();
    [RelayCommand] private void RefreshPhaseTools() => Workflow.RefreshPhaseTools();
    /// <summary>
    /// Binding enablement follows CanSavePhaseToolsExpandedSnapshot, which is re-queried only when
    /// the command is told that its state changed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSavePhaseToolsExpandedSnapshot))] private void SavePhaseToolsExpandedSnapshot() => SaveAdvancedUnwrappedPhaseSnapshot();
    [RelayCommand]
    private void TogglePhaseToolsSnapshotOverlay(Guid snapshotId)
    {
        // The id comes from a bound row. If that snapshot was already removed from the list, the
        // lookup finds nothing and the command is ignored.
        var item = PhaseToolsExpandedSnapshotItems.FirstOrDefault(x => x.Id == snapshotId);
        if (item is null)
        {
            return;
        }

        Workflow.TogglePhaseToolsSnapshotOverlay(item);
    }

    [RelayCommand]
    private void RenamePhaseToolsSnapshot(Guid snapshotId)
    {
        var item = PhaseToolsExpandedSnapshotItems.FirstOrDefault(x => x.Id == snapshotId);
        if (item is null)
        {
            return;
        }

        RenamePhaseToolsSnapshotCore(item);
    }

    [RelayCommand]
    private void PickPhaseToolsSnapshotColor(Guid snapshotId)
    {
        var item = PhaseToolsExpandedSnapshotItems.FirstOrDefault(x => x.Id == snapshotId);
        if (item is null)
        {
            return;
        }

        PickPhaseToolsSnapshotColorCore(item);
    }

    [RelayCommand]
    private void DeletePhaseToolsExpandedSnapshot(Guid snapshotId)
    {
        var item = PhaseToolsExpandedSnapshotItems.FirstOrDefault(x => x.Id == snapshotId);
        if (item is null)
        {
            return;
        }

        DeletePhaseToolsExpandedSnapshotCore(item);
    }

    [RelayCommand] private void TogglePhaseToolsExpanded() => Workflow.TogglePhaseToolsExpandedCore();
    [RelayCommand] private void RefreshGalbevelEqPresets() => RefreshGalbevelEqPresetsCore();
    [RelayCommand] private void SaveCurrentGalbevelEqPreset() => SaveCurrentGalbevelEqPresetCore();
    [RelayCommand] private void LoadSelectedGalbevelEqPreset() => LoadSelectedGalbevelEqPresetCore();
    [RelayCommand] private void DeleteSelectedGalbevelEqPreset() => DeleteSelectedGalbevelEqPresetCore();
    [RelayCommand] private void ImportDalvevoDspPresetToManualEq() => ImportDalvevoDspPresetToManualEqCore();
    [RelayCommand] private void ExportDalvevoDspPreset() => ExportDalvevoDspPresetCore();
    [RelayCommand] private void OpenSettings() => Workflow.OpenSettings();
    [RelayCommand] private async Task ResetAppSettingsAsync() => await Workflow.ResetAppSettingsAsync();
    [RelayCommand] private void BrowseGalbevelLockedCustomTargetFile() => BrowseGalbevelLockedCustomTargetFileCore();
    [RelayCommand] private void OpenGalbevelLockedTargetCurveEditor() => OpenGalbevelLockedTargetCurveEditorCore();
    [RelayCommand] private void RefreshGalbevelLockedPresets() => RefreshGalbevelLockedPresetsCore();
    [RelayCommand] private void SaveGalbevelLockedTargetAsPreset() => SaveGalbevelLockedTargetAsPresetCore();
    [RelayCommand] private void BrowseCalibrationFile() => Workflow.BrowseCalibrationFile();
    [RelayCommand(CanExecute = nameof(CanToggleCalTone))] private async Task ToggleCalToneAsync() => await Workflow.ToggleCalToneAsync();
    [RelayCommand(CanExecute = nameof(CanStartMicCal5s))] private async Task MicCal5SecondsAsync() => await Workflow.MicCal5SecondsAsync();
    [RelayCommand] private void CaptureDelayBaselineFromLastSweep() => Workflow.CaptureDelayBaselineFromLastSweep();
    [RelayCommand] private void ClearDelayBaseline() => Workflow.ClearDelayBaseline();
    [RelayCommand] private void CalibrateSplOffset() => Workflow.CalibrateSplOffset();
    [RelayCommand] private void ToggleTheme() => Workflow.ToggleTheme();
    [RelayCommand] private void ShowHelp() => Workflow.ShowHelp();
    [RelayCommand] private void ShowAbout() => Workflow.ShowAbout();
    [RelayCommand] private async Task CheckForUpdatesAsync() => await Workflow.CheckForUpdatesAsync();
    [RelayCommand] private void ApplyManualDelay() => Workflow.ApplyManualDelay();
    [RelayCommand(CanExecute = nameof(CanVerifyFir))] private async Task VerifyFirAsync() => await Workflow.VerifyFirAsync();
    [RelayCommand(CanExecute = nameof(CanCancelVerifyFir))] private void CancelVerifyFir() => Workflow.CancelVerifyFir();
    [RelayCommand(CanExecute = nameof(CanExportVerifiedPresetPack))] private void ExportVerifiedPresetPack() => Workflow.ExportVerifiedPresetPack();
    /// <summary>
    /// This calls the method rather than VerifyFirCommand, so CanVerifyFir is not consulted on this
    /// path.
    /// </summary>
    [RelayCommand] private async Task MiniToolbarVerifyFirAsync() => await VerifyFirAsync();
    [RelayCommand(CanExecute = nameof(CanRetryStrongerFir))] private void RetryStrongerFir() => Workflow.RetryStrongerFir();
    [RelayCommand]
    private void FullSubAlignSetFullReference(MeasurementSnapshotItemViewModel? item)
    {
        // A row button passes its own snapshot. A toolbar button passes nothing and falls back to
        // the current selection. With neither, no role changes.
        var resolved = item ?? SelectedMeasurementSnapshotItem;
        if (resolved is null)
        {
            return;
        }

        Workflow.FullSubAlignSetFullReference(resolved);
    }

    [RelayCommand]
    private void FullSubAlignSetSubAdjust(MeasurementSnapshotItemViewModel? item)
    {
        var resolved = item ?? SelectedMeasurementSnapshotItem;
        if (resolved is null)
        {
            return;
        }

        Workflow.FullSubAlignSetSubAdjust(resolved);
    }

    [RelayCommand]
    private void FullSubAlignClearRole(MeasurementSnapshotItemViewModel? item)
    {
        var resolved = item ?? SelectedMeasurementSnapshotItem;
        if (resolved is null)
        {
            return;
        }

        Workflow.FullSubAlignClearRole(resolved);
    }

    [RelayCommand] private void FullSubAlignPreview() => Workflow.FullSubAlignPreview();
    [RelayCommand] private void FullSubAlignToggleCompare() => Workflow.FullSubAlignToggleCompare();
    [RelayCommand] private void FullSubAlignCopy() => Workflow.FullSubAlignCopy();
    [RelayCommand] private void FullSubAlignClearResult() => Workflow.FullSubAlignClearResult();
}
