/*
 * Keeps a lock-guarded list of RTA trace processors and feeds them from one interleaved
 * multi-channel capture stream. Each block is trimmed to whole frames and merged into a sliding
 * accumulator that holds exactly fftSize frames. Once the accumulator is full, a pooled copy of it
 * is handed, outside any lock, to every running processor along with one shared FftAnalyzer. The
 * analyzer is cached per sample rate and FFT size, and rebuilding it clears the accumulator and
 * every processor's bands.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;
using MineLix.Services.Analysis;
using OxyPlot;

namespace MineLix.Services.Spl;

/// <summary>
/// Chạy đồng thời nhiều RTA trace từ một luồng capture đa kênh. FFT toàn cục tính dBFS/Hz;
/// mỗi trace đọc theo kênh riêng (cùng thuật toán Real Time Analysis đơn).
/// </summary>
public sealed class MultiInputRtaTraceService
{
  private readonly object _gate = new();
  private readonly List<MultiInputRtaProcessor> _processors = new();
  private readonly object _accumGate = new();
  /// <summary>
  /// Holds the newest interleaved samples, sized fftSize * channels; _accumFilled counts valid
  /// samples from index 0, and _accumChannels and _accumFft record the shape it was allocated for.
  /// </summary>
  private float[] _accum = [];
  private int _accumFilled;
  private int _accumChannels;
  private int _accumFft;
  private FftAnalyzer? _analyzer;

  public int Count
  {
    get
    {
      lock (_gate) return _processors.Count;
    }
  }

  public int RunningCount
  {
    get
    {
      lock (_gate)
      {
        var n = 0;
        for (var i = 0; i < _processors.Count; i++)
        {
          if (_processors[i].IsRunning) n++;
        }

        return n;
      }
    }
  }

  public IReadOnlyList<MultiInputRtaProcessor> SnapshotProcessors()
  {
    lock (_gate) return _processors.ToArray();
  }

  public MultiInputRtaProcessor? Find(Guid id)
  {
    lock (_gate) return _processors.FirstOrDefault(p => p.Id == id);
  }

  /// <summary>
  /// Returns the processor with def.Id after refreshing its name, channel and color from def;
  /// otherwise creates one, using colorIndex as the palette fallback only when def.TraceColorIndex
  /// is negative.
  /// </summary>
  public MultiInputRtaProcessor Ensure(SplMonitorDefinition def, int colorIndex)
  {
    lock (_gate)
    {
      var existing = _processors.FirstOrDefault(p => p.Id == def.Id);
      if (existing != null)
      {
        existing.DisplayName = def.DisplayName;
        existing.InputChannelIndex = def.InputChannelIndex;
        var idx = MultiMicRtaTracePalette.ResolveIndex(def.TraceColorIndex, def.TraceColorArgb);
        existing.TraceColor = MultiMicRtaTracePalette.ForIndex(idx);
        return existing;
      }

      var ci = MultiMicRtaTracePalette.ResolveIndex(
        def.TraceColorIndex >= 0 ? def.TraceColorIndex : colorIndex,
        def.TraceColorArgb);
      var col = MultiMicRtaTracePalette.ForIndex(ci);
      var p = new MultiInputRtaProcessor(def, col);
      _processors.Add(p);
      return p;
    }
  }

  public bool Remove(Guid id)
  {
    lock (_gate)
    {
      var idx = _processors.FindIndex(p => p.Id == id);
      if (idx < 0) return false;
      _processors[idx].Stop();
      _processors.RemoveAt(idx);
      return true;
    }
  }

  public void Start(Guid id) => Find(id)?.Start();
  public void Stop(Guid id) => Find(id)?.Stop();

  public void StartAll()
  {
    lock (_gate)
    {
      foreach (var p in _processors) p.Start();
    }
  }

  public void StopAll()
  {
    lock (_gate)
    {
      foreach (var p in _processors) p.Stop();
    }
  }

  /// <summary>Thay toàn bộ danh sách từ project.</summary>
  public void ClearAndReplace(IEnumerable<SplMonitorDefinition> defs)
  {
    lock (_gate)
    {
      _processors.Clear();
      var i = 0;
      // i is the position in SortOrder order and serves as the palette fallback; the resolved
      // index and its ARGB are written back onto each definition.
      foreach (var d in defs.OrderBy(x => x.SortOrder))
      {
        var idx = MultiMicRtaTracePalette.ResolveIndex(
          d.TraceColorIndex >= 0 ? d.TraceColorIndex : i,
          d.TraceColorArgb);
        d.TraceColorIndex = idx;
        d.TraceColorArgb = MultiMicRtaTracePalette.ToArgb(MultiMicRtaTracePalette.ForIndex(idx));
        _processors.Add(new MultiInputRtaProcessor(d, MultiMicRtaTracePalette.ForIndex(idx)));
        i++;
      }
    }
    ResetAccumulator();
  }

  public void SetDisplayName(Guid id, string name)
  {
    var p = Find(id);
    if (p != null) p.DisplayName = name;
  }

  public void SetChannel(Guid id, int channelIndex)
  {
    var p = Find(id);
    if (p != null) p.InputChannelIndex = channelIndex;
  }

  public void SetTraceColor(Guid id, OxyColor color)
  {
    var p = Find(id);
    if (p != null) p.TraceColor = color;
  }

  public void SetTraceColor(Guid id, int colorIndex)
  {
    SetTraceColor(id, MultiMicRtaTracePalette.ForIndex(colorIndex));
  }

  public void ProcessInterleaved(
    ReadOnlySpan<float> interleaved,
    int channels,
    double sampleRateHz,
    int fftSize,
    RtaDisplayResolution bandResolution,
    int averageDepth)
  {
    if (channels < 1 || fftSize < 64 || interleaved.Length < channels)
    {
      return;
    }

    MultiInputRtaProcessor[] snapshot;
    lock (_gate)
    {
      if (_processors.Count == 0) return;
      snapshot = _processors.ToArray();
    }

    var anyRunning = false;
    for (var i = 0; i < snapshot.Length; i++)
    {
      if (snapshot[i].IsRunning)
      {
        anyRunning = true;
        break;
      }
    }

    // While every trace is stopped, blocks are neither buffered nor analyzed.
    if (!anyRunning) return;

    var need = fftSize * channels;
    // Integer division drops a trailing partial frame: 1025 samples over 2 channels give 512
    // frames and 1024 usable samples.
    var frames = interleaved.Length / channels;
    var usable = frames * channels;
    if (usable < channels) return;

    float[]? frame = null;
    var rented = false;

    lock (_accumGate)
    {
      if (_accum.Length != need || _accumChannels != channels || _accumFft != fftSize)
      {
        _accum = new float[need];
        _accumFilled = 0;
        _accumChannels = channels;
        _accumFft = fftSize;
      }

      // A block at least one window long replaces the buffer with its newest need samples; shorter
      // blocks slide in through AppendShortChunk.
      if (usable >= need)
      {
        interleaved.Slice(usable - need, need).CopyTo(_accum.AsSpan());
        _accumFilled = need;
      }
      else
      {
        AppendShortChunk(interleaved[..usable], need);
      }

      if (_accumFilled < need) return;

      // The full window is copied to a pooled array so analysis runs after _accumGate is released;
      // the rented array may be longer, hence the span of exactly need.
      frame = ArrayPool<float>.Shared.Rent(need);
      Array.Copy(_accum, frame, need);
      rented = true;
    }

    try
    {
      // Rebuilding the analyzer here resets the accumulator and bands, but this already-copied
      // window is still processed.
      var analyzer = EnsureAnalyzer(sampleRateHz, fftSize);
      var span = frame.AsSpan(0, need);
      for (var i = 0; i < snapshot.Length; i++)
      {
        if (!snapshot[i].IsRunning) continue;
        snapshot[i].TryProcess(span, channels, analyzer, bandResolution, averageDepth);
      }
    }
    finally
    {
      if (rented && frame != null)
      {
        ArrayPool<float>.Shared.Return(frame);
      }
    }
  }

  /// <summary>
  /// Appends src and drops the oldest samples beyond need. Example: with need 8, 6 filled and 4
  /// incoming, overflow is 2, so the last 4 buffered samples shift to the front and the 4 new ones
  /// follow. Since need, src and the fill are whole frames, overflow is too, and channels stay
  /// aligned. The caller holds _accumGate.
  /// </summary>
  private void AppendShortChunk(ReadOnlySpan<float> src, int need)
  {
    var inLen = src.Length;
    if (_accumFilled + inLen <= need)
    {
      src.CopyTo(_accum.AsSpan(_accumFilled));
      _accumFilled += inLen;
      return;
    }

    var overflow = _accumFilled + inLen - need;
    // When the overflow reaches the whole buffered amount, only the newest min(inLen, need)
    // incoming samples are kept.
    if (overflow >= _accumFilled)
    {
      var keep = Math.Min(inLen, need);
      src.Slice(inLen - keep, keep).CopyTo(_accum.AsSpan());
      _accumFilled = keep;
      return;
    }

    Buffer.BlockCopy(_accum, overflow * sizeof(float), _accum, 0, (_accumFilled - overflow) * sizeof(float));
    _accumFilled -= overflow;
    src.CopyTo(_accum.AsSpan(_accumFilled));
    _accumFilled += inLen;
  }

  /// <summary>
  /// Zeroing the recorded shape makes the next ProcessInterleaved reallocate the buffer, since
  /// channels is at least 1 there.
  /// </summary>
  private void ResetAccumulator()
  {
    lock (_accumGate)
    {
      _accumFilled = 0;
      _accumChannels = 0;
      _accumFft = 0;
    }
  }

  private FftAnalyzer EnsureAnalyzer(double sampleRateHz, int fftSize)
  {
    // Sample rates within 0.5 Hz count as unchanged.
    if (_analyzer == null ||
        Math.Abs(_analyzerSr - sampleRateHz) > 0.5 ||
        _analyzerFft != fftSize)
    {
      _analyzer = new FftAnalyzer(sampleRateHz, fftSize);
      _analyzerSr = sampleRateHz;
      _analyzerFft = fftSize;
      ResetAccumulator();
      lock (_gate)
      {
        foreach (var p in _processors)
        {
          p.ResetBands();
        }
      }
    }

    return _analyzer;
  }

  private double _analyzerSr;
  private int _analyzerFft;
}
