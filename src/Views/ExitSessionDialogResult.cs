/*
 * Exit dialog choices; Cancel is 0, so a default result reads as Cancel.
 */
namespace MineLix.Views;

public enum ExitSessionDialogResult
{
    Cancel,
    Discard,
    SaveAndExit
}
