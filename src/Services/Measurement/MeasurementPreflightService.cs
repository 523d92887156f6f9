/*
 * Preflight severity (Block or Warning) and IO path kind (WasapiStandard or AsioPro).
 */
namespace MineLix.Services.Measurement;

public enum MeasurementPreFlightSeverity
{
    Block,
    Warning
}

public enum MeasurementPreflightIoKind
{
    WasapiStandard,
    AsioPro
}
