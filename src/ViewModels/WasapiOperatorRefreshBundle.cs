/*
 * Carries the results of one WASAPI device refresh as a single value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Spl;
using MineLix.Services.Ui;
using MineLix.Services.Verification;

namespace MineLix.ViewModels;

/// <summary>
/// Pairs a discovery snapshot with its capture and render endpoint lists.
/// </summary>
internal sealed record WasapiOperatorRefreshBundle(
    AudioDeviceDiscoverySnapshot Snapshot,
    IReadOnlyList<AudioEndpointDescriptor> CaptureEndpoints,
    IReadOnlyList<AudioEndpointDescriptor> RenderEndpoints);

