/*
 * Runs the full save, the settings-only save and the startup restore against the owning view model
 * and the working session store. A full save writes settings, then the session document
 * (optionally with the last-good IO routing), then snapshots, logging each file's result. Every
 * step runs even if an earlier one failed, and dirty flags are cleared only when all steps report
 * success. Restore loads the session document first and then snapshots; each is skipped with a log
 * line when nothing usable is on disk.
 */
using System;
using System.Diagnostics;
using MineLix.Models;
using MineLix.Services.Diagnostics;
using MineLix.ViewModels;

namespace MineLix.Services.Orchestration;

/// <summary>Single entry point for session persistence (settings, session, io-routing, snapshots, calibration).</summary>
public sealed class SessionSaveCoordinator
{
    public SessionSaveCoordinator(MainViewModel owner, SessionDirtyTracker dirtyTracker)
    {
        Owner = owner;
        DirtyTracker = dirtyTracker;
    }

    public MainViewModel Owner { get; }

    public SessionDirtyTracker DirtyTracker { get; }

    public bool TrySaveFullSession(string reason, bool overwriteLastGoodRouting)
    {
        var sw = Stopwatch.StartNew();
        DiagnosticLog.SessionSave("begin reason=" + reason + " dirty=" + DirtyTracker.BuildDirtySummary());

        bool settingsOk = SaveSettings(reason);
        bool sessionOk = SaveSessionDocument(reason, overwriteLastGoodRouting);
        bool snapshotsOk = SaveSnapshots(reason);
        bool calibrationOk = SaveCalibrationViaSettings(reason);

        // Calibration always reports OK, so the overall result rests on settings, session and
        // snapshots. Any failure among those leaves the dirty flags set.
        bool allOk = settingsOk && sessionOk && snapshotsOk && calibrationOk;
        DiagnosticLog.SessionSave(
            $"done elapsedMs={sw.ElapsedMilliseconds} ok={allOk.ToString().ToLowerInvariant()}");
        if (allOk)
            DirtyTracker.ClearAll();
        return allOk;
    }

    /// <summary>Saves settings.json only; preserves existing session.json.</summary>
    public bool TrySaveLightweightPreferences(string reason)
    {
        DiagnosticLog.SessionSave("begin reason=" + reason + " mode=lightweight");
        bool settingsOk = SaveSettings(reason);
        DiagnosticLog.SessionSave("done mode=lightweight ok=" + settingsOk.ToString().ToLowerInvariant());
        return settingsOk;
    }

    public void RestoreFromDisk()
    {
        RestoreSessionDocument();
        RestoreSnapshots();
    }

    /// <summary>
    /// Settings are written through the view model's shutdown flush. Any exception becomes a logged
    /// FAIL and a false result instead of propagating.
    /// </summary>
    private bool SaveSettings(string reason)
    {
        try
        {
            Owner.FlushUserAppSettingsForShutdown();
            DiagnosticLog.SessionSave("file=settings.json result=OK");
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLog.SessionSave("file=settings.json result=FAIL error=" + ex.Message);
            return false;
        }
    }

    private bool SaveSessionDocument(string reason, bool overwriteLastGoodRouting)
    {
        try
        {
            bool routingComplete = Owner.EvaluateRoutingCompleteForSessionSave();
            string fingerprint = Owner.BuildBetaIoCheckRoutingFingerprint();
            // Timestamps use round-trip ISO 8601 in UTC. A session with no recorded creation time
            // takes the save time as its creation time.
            string nowIso = DateTime.UtcNow.ToString("o");
            string createdIso = Owner.WorkingSessionCreatedAtIso ?? nowIso;
            GalbevelSessionDocument document = Owner.BuildSessionDocument(createdIso, nowIso);
            var wrapper = new WorkingSessionDocument
            {
                SchemaVersion = 1,
                SavedAtUtc = DateTime.UtcNow,
                IsRoutingComplete = routingComplete,
                RoutingFingerprint = fingerprint,
                Session = document,
                UiLayout = Owner.CaptureWorkingUiLayoutSnapshot()
            };

            if (!WorkingSessionStore.TrySaveSession(wrapper, out string error))
            {
                DiagnosticLog.SessionSave("file=session.json result=FAIL error=" + error);
                return false;
            }

            DiagnosticLog.SessionSave("file=session.json result=OK");
            // The last-good routing file is written only when routing is complete and the caller
            // asked to overwrite it. A failure there is logged but does not fail the session save,
            // since the method still returns true.
            if (routingComplete && overwriteLastGoodRouting)
            {
                if (WorkingSessionStore.TrySaveIoRoutingGood(
                        new WorkingIoRoutingGoodDocument
                        {
                            SchemaVersion = 1,
                            SavedAtUtc = DateTime.UtcNow,
                            RoutingFingerprint = fingerprint,
                            Routing = Owner.CaptureUserAppSettings()
                        },
                        out string ioError))
                {
                    DiagnosticLog.SessionSave("file=io-routing.json result=OK");
                }
                else
                {
                    DiagnosticLog.SessionSave("file=io-routing.json result=FAIL error=" + ioError);
                }
            }
            else if (!routingComplete)
            {
                // Complete routing with overwrite declined is skipped without a log line; only
                // incomplete routing logs the skip.
                DiagnosticLog.SessionSave("skip_overwrite_last_good reason=incomplete_or_missing_routing");
            }

            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLog.SessionSave("file=session.json result=FAIL error=" + ex.Message);
            return false;
        }
    }

    private bool SaveSnapshots(string reason)
    {
        try
        {
            if (!WorkingSessionStore.TrySaveSnapshots(Owner.CaptureWorkingSnapshotsDocument(), out string error))
            {
                DiagnosticLog.SessionSave("file=snapshots.json result=FAIL error=" + error);
                return false;
            }

            DiagnosticLog.SessionSave("file=snapshots.json result=OK");
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLog.SessionSave("file=snapshots.json result=FAIL error=" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Calibration has no separate file here and is treated as embedded in settings. This step only
    /// logs a skip and reports success.
    /// </summary>
    private static bool SaveCalibrationViaSettings(string reason)
    {
        DiagnosticLog.SessionSave("file=calibration.json result=SKIP embedded_in_settings");
        return true;
    }

    private void RestoreSessionDocument()
    {
        // A failed load, a null wrapper and a wrapper without a Session are handled the same way:
        // the session is logged as missing and nothing is applied.
        if (!WorkingSessionStore.TryLoadSession(out WorkingSessionDocument? wrapper) || wrapper?.Session == null)
        {
            DiagnosticLog.SessionRestore("session missing or empty");
            return;
        }

        DiagnosticLog.SessionRestore("loaded settings/session/io/snapshots");
        Owner.ApplyWorkingSessionDocument(wrapper);
        // The point count comes from the measured frequency list, or 0 when no measurement was
        // saved.
        int points = wrapper.Session.Measured?.FrequenciesHz.Count ?? 0;
        DiagnosticLog.SessionRestore($"restored last measurement points={points}");
        if (!string.IsNullOrWhiteSpace(wrapper.RoutingFingerprint))
        {
            DiagnosticLog.SessionRestore(
                "routing restored driver=" + (wrapper.Session.SelectedMicName ?? "—")
                + " fingerprint=" + wrapper.RoutingFingerprint);
        }

        // IsRoutingComplete only selects which log line is written here; the wrapper has already
        // been applied above either way.
        if (wrapper.IsRoutingComplete)
            DiagnosticLog.SessionRestore("readySnapshot accepted reason=saved_complete");
        else
            DiagnosticLog.SessionRestore("readySnapshot ignored reason=incomplete_saved_routing");
    }

    private void RestoreSnapshots()
    {
        // An empty snapshot list is skipped like a missing file, so the view model's restore
        // method is not called with an empty set.
        if (!WorkingSessionStore.TryLoadSnapshots(out WorkingSnapshotsDocument? doc) || doc == null || doc.Snapshots.Count == 0)
            return;

        Owner.RestoreWorkingSnapshotsDocument(doc);
        DiagnosticLog.SessionRestore($"snapshots restored count={doc.Snapshots.Count}");
    }
}
