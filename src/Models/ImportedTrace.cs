namespace MineLix.Models;

/// <summary>
/// Trace engineering mang từ file ngoài (txt/csv/xlsx) sang app — STAGING ONLY.
///
/// QUY TẮC SỐ 1 của tính năng Smaart trace overlay:
///   Trace này KHÔNG phải Exported Trace và KHÔNG đi vào file processing.
///   Nó chỉ dùng để HIỂN THỊ (overlay) và SO SÁNH (delta vs app trace).
///
///   - KHÔNG ghi vào: config.json, .eq, .inst.tar.gz, HeavyDsp, Matrix Gain.
///   - KHÔNG pha vào exported vectors (ExportedMicComplex / ExportedRefComplex).
///   - KHÔNG feed Source Profile Library / Target Library / learning.
///   - P, V, RT60, STI-like KHÔNG bị tính từ trace imported.
///   - LPF x/12 KHÔNG bị áp từ imported trace.
///   - Imported trace KHÔNG trở thành nguồn dữ liệu để GalbevelAutoEQ quyết định.
///
/// Nguồn dữ liệu:
///   - FrequencyHz, MagnitudeDb: bắt buộc, song song cùng độ dài, đã loại NaN/Inf.
///   - PhaseDegrees, Coherence: tùy chọn; chỉ hiển thị khi user yêu cầu.
/// </summary>
public sealed class ImportedTrace
{
    /// <summary>Tên mặc định khi user không gõ vào dialog.</summary>
    public const string DefaultName = "Smaart Imported Trace";

    /// <summary>Tên hiển thị trên chip / listbox / legend.</summary>
    public required string Name { get; init; }

    /// <summary>Trục tần số Hz, đã sort tăng dần, không NaN/Inf.</summary>
    public required double[] FrequencyHz { get; init; }

    /// <summary>Độ lớn dB cùng độ dài với FrequencyHz.</summary>
    public required double[] MagnitudeDb { get; init; }

    /// <summary>Pha độ cùng độ dài (hoặc rỗng khi không có cột Phase).</summary>
    public double[]? PhaseDegrees { get; init; }

    /// <summary>Coherence 0..1 cùng độ dài (hoặc rỗng khi không có cột Coherence).</summary>
    public double[]? Coherence { get; init; }

    /// <summary>Đường dẫn file gốc, dùng cho logging/debug; KHÔNG persist.</summary>
    public string? SourcePath { get; init; }

    /// <summary>Có dữ liệu pha hợp lệ (mảng tồn tại và > 0 phần tử).</summary>
    public bool HasPhase => PhaseDegrees is { Length: > 0 };

    /// <summary>Có dữ liệu coherence hợp lệ (mảng tồn tại và > 0 phần tử).</summary>
    public bool HasCoherence => Coherence is { Length: > 0 };
}
