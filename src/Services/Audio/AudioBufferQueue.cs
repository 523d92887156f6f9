using System.Buffers;

namespace MineLix.Services.Audio;

/// <summary>
/// Fixed-capacity ring of floats with all positional state under _lock. When full, writes drop the
/// oldest samples and count them as overflow. Counters use Interlocked so they can be read without
/// the lock.
/// </summary>
public sealed class AudioBufferQueue
{
    private readonly float[] _buffer;
    private readonly int _capacity;
    private readonly object _lock = new();
    private int _head;
    private int _size;
    /// <summary>
    /// Bumped once per AddSamples call, not per sample, and reset by Clear.
    /// </summary>
    private long _writeSequence;
    private long _overflowDroppedSamples;
    private long _underflowReads;

    public AudioBufferQueue(int capacitySamples)
    {
        if (capacitySamples < 1)
            throw new ArgumentOutOfRangeException(nameof(capacitySamples));
        _capacity = capacitySamples;
        _buffer = new float[_capacity];
    }

    public int Capacity => _capacity;

    /// <summary>Samples dropped because producer outpaced consumer (ASIO capture / bridge).</summary>
    public long OverflowDroppedSamples => Interlocked.Read(ref _overflowDroppedSamples);

    /// <summary>Consumer reads that returned zero samples because the ring was empty (sticky until reset).</summary>
    public long UnderflowReads => Interlocked.Read(ref _underflowReads);

    public int AvailableSamples
    {
        get
        {
            lock (_lock)
                return _size;
        }
    }

    public long LatestWriteSequence
    {
        get
        {
            lock (_lock)
                return _writeSequence;
        }
    }

    public int AvailableFrames(int channels)
    {
        if (channels < 1)
            return 0;
        // Partial frames are truncated: 10 samples at 3 channels give 3 frames.
        return AvailableSamples / channels;
    }

    public void ResetIoCounters()
    {
        Interlocked.Exchange(ref _overflowDroppedSamples, 0);
        Interlocked.Exchange(ref _underflowReads, 0);
    }

    public void AddSamples(float[] samples)
    {
        if (samples == null || samples.Length == 0)
            return;
        AddSamples(samples.AsSpan());
    }

    public void AddSamples(ReadOnlySpan<float> samples)
    {
        if (samples.IsEmpty)
            return;

        lock (_lock)
            AddCore(samples);
    }

    /// <summary>Returns a heap copy (size-exact). Prefer <see cref="ReadIntoFromPool"/> on hot paths.</summary>
    public float[] GetSamples(int count)
    {
        if (count <= 0)
            return Array.Empty<float>();

        lock (_lock)
        {
            int n = Math.Min(count, _size);
            if (n == 0)
                return Array.Empty<float>();

            // Uninitialized is fine because n never exceeds _size, so ReadCore fills every
            // element.
            var result = GC.AllocateUninitializedArray<float>(n);
            ReadCore(result.AsSpan());
            return result;
        }
    }

    /// <summary>
    /// Rents a buffer from <see cref="ArrayPool{T}.Shared"/> and copies up to <paramref name="count"/> samples.
    /// Returns the number of valid floats; the caller must return <paramref name="rentedBuffer"/> to the pool
    /// after any synchronous processing when the return value is &gt; 0.
    /// </summary>
    public int ReadIntoFromPool(int count, out float[] rentedBuffer)
    {
        // When 0 is returned, rentedBuffer is the empty array and must not be returned to the
        // pool.
        rentedBuffer = Array.Empty<float>();
        if (count <= 0)
            return 0;

        lock (_lock)
        {
            int n = Math.Min(count, _size);
            if (n == 0)
                return 0;

            // Rent may hand back a larger array; only the first n entries are valid.
            rentedBuffer = ArrayPool<float>.Shared.Rent(n);
            ReadCore(rentedBuffer.AsSpan(0, n));
            return n;
        }
    }

    public int Read(Span<float> destination)
    {
        if (destination.IsEmpty)
            return 0;

        lock (_lock)
            return ReadCore(destination);
    }

    /// <summary>
    /// Copies the last <paramref name="sampleCount"/> samples (clamped to buffered + destination size)
    /// without removing them from the queue. Intended for periodic level metering: engines do not
    /// consume capture, so <see cref="Read"/> is not usable for that.
    /// </summary>
    public int TryCopyLatest(int sampleCount, Span<float> destination) =>
        TryCopyLatest(sampleCount, destination, out _, out _);

    /// <summary>
    /// Like <see cref="TryCopyLatest(int, Span{float})"/>, but also reports the queue write sequence
    /// (incremented after each producer <see cref="AddSamples"/>) and total buffered samples.
    /// </summary>
    public int TryCopyLatest(int sampleCount, Span<float> destination, out long latestSequence, out int availableSamples)
    {
        latestSequence = 0;
        availableSamples = 0;
        if (sampleCount <= 0 || destination.IsEmpty)
            return 0;

        lock (_lock)
        {
            latestSequence = _writeSequence;
            availableSamples = _size;
            int n = Math.Min(sampleCount, _size);
            n = Math.Min(n, destination.Length);
            if (n == 0)
                return 0;

            // The newest n samples end at _head + _size. Example: capacity 8, head 6, size 4, n 3
            // gives start 7, copying slot 7 and then slots 0–1.
            int startIndex = (_head + _size - n) % _capacity;
            int toEnd = Math.Min(n, _capacity - startIndex);
            _buffer.AsSpan(startIndex, toEnd).CopyTo(destination);
            int remaining = n - toEnd;
            if (remaining > 0)
                _buffer.AsSpan(0, remaining).CopyTo(destination.Slice(toEnd));
            return n;
        }
    }

    /// <summary>
    /// Overflow and underflow counters survive Clear; use ResetIoCounters for those.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _head = 0;
            _size = 0;
            _writeSequence = 0;
        }
    }

    /// <summary>
    /// Does not change the write sequence or count as overflow.
    /// </summary>
    public int DiscardOldest(int floatCount)
    {
        if (floatCount <= 0)
            return 0;
        lock (_lock)
        {
            int n = Math.Min(floatCount, _size);
            if (n == 0)
                return 0;
            _head = (_head + n) % _capacity;
            _size -= n;
            return n;
        }
    }

    private void AddCore(ReadOnlySpan<float> src)
    {
        int n = src.Length;
        // A write at least as large as the ring keeps only its last _capacity samples and discards
        // everything already buffered. Example: capacity 100, size 30, n 120 counts 20 + 30 = 50
        // dropped.
        if (n >= _capacity)
        {
            // Incoming write already exceeds ring capacity.
            int overflow = n - _capacity + _size;
            if (overflow > 0)
                Interlocked.Add(ref _overflowDroppedSamples, overflow);
            src = src.Slice(n - _capacity, _capacity);
            n = _capacity;
            src.CopyTo(_buffer.AsSpan());
            _head = 0;
            _size = n;
            _writeSequence++;
            return;
        }

        if (_size + n > _capacity)
        {
            // Drops just enough of the oldest samples to make room. Example: capacity 100, size
            // 90, n 20 drops 10; size becomes 80, then 100 after the write.
            int over = _size + n - _capacity;
            _head = (_head + over) % _capacity;
            _size = _capacity - n;
            Interlocked.Add(ref _overflowDroppedSamples, over);
        }

        int writeStart = (_head + _size) % _capacity;
        int toEnd = _capacity - writeStart;
        int firstChunk = Math.Min(n, toEnd);
        src.Slice(0, firstChunk).CopyTo(_buffer.AsSpan(writeStart, firstChunk));
        int remaining = n - firstChunk;
        if (remaining > 0)
            src.Slice(firstChunk, remaining).CopyTo(_buffer.AsSpan(0, remaining));

        _size += n;
        _writeSequence++;
    }

    private int ReadCore(Span<float> dest)
    {
        int n = Math.Min(dest.Length, _size);
        if (n == 0)
        {
            // Counted only for a non-empty destination. GetSamples and ReadIntoFromPool return
            // before reaching here when empty, so only Read increments this.
            if (dest.Length > 0)
                Interlocked.Increment(ref _underflowReads);
            return 0;
        }

        // Oldest samples start at _head, and the copy may wrap to index 0.
        int firstChunk = Math.Min(n, _capacity - _head);
        _buffer.AsSpan(_head, firstChunk).CopyTo(dest);
        int remaining = n - firstChunk;
        if (remaining > 0)
            _buffer.AsSpan(0, remaining).CopyTo(dest.Slice(firstChunk));

        _head = (_head + n) % _capacity;
        _size -= n;
        return n;
    }
}
