namespace MineLix.Services.Audio;

/// <summary>Evento diagnostico audio: severità + timestamp + thread + template + 4 slot generici Int64 + messaggio.</summary>
public readonly record struct AudioDiagEvent(
    AudioDiagSeverity Severity,
    long TimestampUtcTicks,
    int ManagedThreadId,
    AudioDiagTemplate Template,
    long A0,
    long A1,
    long A2,
    long A3,
    string? Message);
