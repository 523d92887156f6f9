namespace MineLix.Services.Audio;

/// <summary>
/// Result of an attempted ASIO native control panel open (STA / thread-affine driver UI).
/// </summary>
public sealed record AsioControlPanelOpenResult(AsioControlPanelOpenResultKind Kind, string? ErrorMessage = null);
