namespace MineLix.Models;

/// <summary>File format of a phase FIR export, in the order of the export format combo box.</summary>
public enum PhaseFirExportFormat
{
    TxtOneTapPerLine,
    CsvIndexValue,
    FirCompatibleText,
    WavMonoImpulse,
    DalvevoGalbevelFirHeaderless
}
