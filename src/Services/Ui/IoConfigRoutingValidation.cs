/*
 * Carries the outcome of an I/O routing check as a small value: a validity flag plus a message
 * that is null when the check passes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.IO;
using System.Text.Json;
using SysPath = System.IO.Path;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Update;
using System.Timers;
using System.Windows.Automation.Peers;

namespace MineLix.Services.Ui;

/// <summary>Pure I/O routing validation result — unit-testable.</summary>
public readonly record struct IoConfigRoutingValidation(bool IsValid, string? MessageVi)
{
    /// <summary>
    /// A success value never carries a message, so IsValid is the field to test.
    /// </summary>
    public static IoConfigRoutingValidation Valid => new(true, null);
    /// <summary>
    /// A failure always has IsValid false and keeps the given text unchanged as its message.
    /// </summary>
    public static IoConfigRoutingValidation Invalid(string messageVi) => new(false, messageVi);
}
