namespace MineLix.Services.Analysis;

/// <summary>
/// Hiển thị RTA (ISO 1/3 oct) — chỉ làm mượt / bg, không đổi FFT.
/// </summary>
public enum RtaBandPowerMode
{
    /// <summary>Tổng năng lượng: lọt hết bin có trọng số (kiểm chứng / gỡ lỗi).</summary>
    EnergySum = 0,

    /// <summary>Trung bình bin trong chùm (mặc định hiển thị).</summary>
    NormalizedAverage = 1,
}
