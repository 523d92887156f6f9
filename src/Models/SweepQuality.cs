namespace MineLix.Models;

/// <summary>
/// Each value is a power of two that doubles per step, from 2^16 (65536) to 2^19 (524288). Casting
/// the enum gives that number directly.
/// </summary>
public enum SweepQuality
{
    // Cấu hình nhanh nhất để lấy file test nhanh gọn (dùng cho test sóng ảo lặp)
    Fast64k = 65536,
    
    // Cấu hình cơ bản, độ chính xác vừa phải, thời gian chờ ngắn
    Standard128k = 131072,
    
    // Cấu hình đủ chi tiết, dạng vừa vặn để phần mềm EQ tính toán FIR với độ chuẩn xác cao
    Accurate256k = 262144,
    
    // Cấu hình ổn định nhất, yêu cầu thời gian dài nhất
    Stable512k = 524288
}
