namespace MineLix.Models.RoomEq;

public enum RoomEqExportFormat
{
    /// <summary>
    /// Values are explicit, so the stored integer for each format stays fixed. GalbevelDspPeqCsv is
    /// the default.
    /// </summary>
    GalbevelDspPeqCsv = 0,
    GalbevelFirDesignerPeqTable = 1,
    GenericPeqCsv = 2
}
