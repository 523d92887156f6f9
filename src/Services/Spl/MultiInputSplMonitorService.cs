/*
 * Keeps a lock-guarded list of SPL monitor processors and fans each interleaved capture block out
 * to all of them. Add and channel edits check against an optional channel limit and report
 * failures as short error codes. Processing copies the list under the lock and runs the processors
 * outside it, so the capture thread holds _gate only while copying. Definitions can be exported
 * for a project and reloaded later, which stops and replaces every processor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Spl;

/// <summary>
/// Chạy đồng thời nhiều <see cref="SplMonitorProcessor"/> từ một luồng capture đa kênh.
/// </summary>
public sealed class MultiInputSplMonitorService
{
  private readonly object _gate = new();
  private readonly List<SplMonitorProcessor> _processors = new();
  /// <summary>
  /// Per-monitor UI snapshots keyed by id; entries are dropped when a monitor is removed or the
  /// list is replaced.
  /// </summary>
  private readonly ConcurrentDictionary<Guid, SplMonitorUiSnapshot> _latestUi = new();

  public int Count
  {
    get
    {
      lock (_gate) return _processors.Count;
    }
  }

  public IReadOnlyList<SplMonitorProcessor> SnapshotProcessors()
  {
    lock (_gate) return _processors.ToArray();
  }

  /// <summary>
  /// A maxChannels of zero or less disables both the monitor-count limit and the upper channel
  /// bound; failures return false with error set to "max" or "channel".
  /// </summary>
  public bool TryAdd(SplMonitorDefinition def, int maxChannels, out string? error)
  {
    error = null;
    lock (_gate)
    {
      if (maxChannels > 0 && _processors.Count >= maxChannels)
      {
        error = "max";
        return false;
      }

      if (def.InputChannelIndex < 0 || (maxChannels > 0 && def.InputChannelIndex >= maxChannels))
      {
        error = "channel";
        return false;
      }

      // An ARGB of 0 together with a negative index counts as no color chosen. The monitor then
      // gets the current count modulo the palette length, so the fourth monitor gets index 3 when
      // the palette has more than three entries. In both branches the index and its ARGB are
      // written back onto def.
      if (def.TraceColorArgb == 0 && def.TraceColorIndex < 0)
      {
        def.TraceColorIndex = _processors.Count % MultiMicRtaTracePalette.Entries.Length;
        def.TraceColorArgb = MultiMicRtaTracePalette.ToArgb(MultiMicRtaTracePalette.ForIndex(def.TraceColorIndex));
      }
      else
      {
        def.TraceColorIndex = MultiMicRtaTracePalette.ResolveIndex(def.TraceColorIndex, def.TraceColorArgb);
        def.TraceColorArgb = MultiMicRtaTracePalette.ToArgb(MultiMicRtaTracePalette.ForIndex(def.TraceColorIndex));
      }

      var p = new SplMonitorProcessor(def);
      _processors.Add(p);
      return true;
    }
  }

  public bool TryRename(Guid id, string name)
  {
    lock (_gate)
    {
      var p = _processors.FirstOrDefault(x => x.Id == id);
      // Blank names are rejected; accepted names are stored trimmed.
      if (p == null || string.IsNullOrWhiteSpace(name)) return false;
      p.DisplayName = name.Trim();
      return true;
    }
  }

  public bool TrySetChannel(Guid id, int channelIndex, int maxChannels, out string? error)
  {
    error = null;
    lock (_gate)
    {
      var p = _processors.FirstOrDefault(x => x.Id == id);
      if (p == null)
      {
        error = "missing";
        return false;
      }

      if (channelIndex < 0 || (maxChannels > 0 && channelIndex >= maxChannels))
      {
        error = "channel";
        return false;
      }

      p.InputChannelIndex = channelIndex;
      return true;
    }
  }

  public void SetTraceColor(Guid id, int colorIndex)
  {
    lock (_gate)
    {
      var p = _processors.FirstOrDefault(x => x.Id == id);
      if (p == null) return;
      // The uint overload first turns the ARGB into an index, so both overloads store a palette
      // index together with that entry's ARGB.
      var idx = MultiMicRtaTracePalette.ResolveIndex(colorIndex, 0);
      p.TraceColorIndex = idx;
      p.TraceColorArgb = MultiMicRtaTracePalette.ToArgb(MultiMicRtaTracePalette.ForIndex(idx));
    }
  }

  public void SetTraceColor(Guid id, uint argb)
  {
    SetTraceColor(id, MultiMicRtaTracePalette.ResolveIndex(-1, argb));
  }

  public bool Remove(Guid id)
  {
    lock (_gate)
    {
      var idx = _processors.FindIndex(p => p.Id == id);
      if (idx < 0) return false;
      _processors[idx].Stop();
      _processors.RemoveAt(idx);
      _latestUi.TryRemove(id, out _);
      return true;
    }
  }

  public void Start(Guid id)
  {
    lock (_gate)
    {
      var p = _processors.FirstOrDefault(p0 => p0.Id == id);
      if (p == null) return;
      p.Start();
    }
  }

  public void Stop(Guid id)
  {
    lock (_gate)
    {
      var p = _processors.FirstOrDefault(p0 => p0.Id == id);
      if (p == null) return;
      p.Stop();
    }
  }

  public void StartAll()
  {
    lock (_gate)
    {
      foreach (var p in _processors)
        p.Start();
    }
  }

  public void StopAll()
  {
    lock (_gate)
    {
      foreach (var p in _processors)
        p.Stop();
    }
  }

  public void ResetPeak(Guid id)
  {
    lock (_gate)
    {
      var p = _processors.FirstOrDefault(p0 => p0.Id == id);
      if (p == null) return;
      p.ResetPeak();
    }
  }

  public void SetMode(Guid id, BandSplMeasureMode mode)
  {
    lock (_gate)
    {
      var p = _processors.FirstOrDefault(p0 => p0.Id == id);
      if (p == null) return;
      p.SetMode(mode);
    }
  }

  public void ApplyCalibration(double globalOffsetDb, bool micCalEnabled)
  {
    lock (_gate)
    {
      foreach (var p in _processors)
      {
        p.SetCalibration(globalOffsetDb, micCalEnabled);
      }
    }
  }

  /// <summary>Gọi từ luồng Capture — xử lý từng kênh độc lập.</summary>
  public void ProcessInterleaved(ReadOnlySpan<float> interleaved, int channels, double sampleRateHz)
  {
    // Each processor receives the whole interleaved block and the channel count, and processors
    // are called whether or not they are started.
    SplMonitorProcessor[] snapshot;
    lock (_gate)
    {
      snapshot = _processors.Count == 0 ? Array.Empty<SplMonitorProcessor>() : _processors.ToArray();
    }

    for (var i = 0; i < snapshot.Length; i++)
    {
      snapshot[i].ProcessInterleaved(interleaved, channels, sampleRateHz);
    }
  }

  public IReadOnlyList<SplMonitorDefinition> CaptureDefinitions(string? deviceId, string? deviceName)
  {
    lock (_gate)
    {
      var list = new List<SplMonitorDefinition>(_processors.Count);
      for (var i = 0; i < _processors.Count; i++)
      {
        // Each exported definition receives its list position along with the device id and name.
        list.Add(_processors[i].ToDefinition(deviceId, deviceName, i));
      }

      return list;
    }
  }

  public void ReplaceFromDefinitions(IEnumerable<SplMonitorDefinition> defs, int maxChannels)
  {
    lock (_gate)
    {
      // Existing processors are stopped before the list and UI snapshots are cleared.
      foreach (var p in _processors)
        p.Stop();
      _processors.Clear();
      _latestUi.Clear();
      foreach (var d in defs.OrderBy(x => x.SortOrder))
      {
        // With a positive limit, definitions whose channel is at or above it are skipped; colors
        // are kept as stored in the definitions.
        if (maxChannels > 0 && d.InputChannelIndex >= maxChannels)
          continue;
        _processors.Add(new SplMonitorProcessor(d));
      }
    }
  }

  public int CountUsedChannels()
  {
    lock (_gate)
    {
      // Counts distinct channels, so monitors on channels 0, 0 and 2 give 2.
      return _processors.Select(p => p.InputChannelIndex).Distinct().Count();
    }
  }

  public bool IsChannelUsed(int channelIndex)
  {
    lock (_gate)
    {
      return _processors.Any(p => p.InputChannelIndex == channelIndex);
    }
  }
}
