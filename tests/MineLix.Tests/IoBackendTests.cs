/*
 * Tests map a stored backend name to an adapter and check the measure preflight that refuses a
 * setup whose backend is not the one running, reading each refusal through the error code
 * AudioIoUserErrorResolver assigns.
 */
using MineLix.Models;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Diagnostics;

namespace MineLix.Tests;

public class IoBackendTests
{
    // Backend: the stored name picks the adapter, and the adapter builds that backend.
    [Theory]
    [InlineData("AsioExperimental", AudioBackendKind.AsioExperimental)]
    [InlineData("asio", AudioBackendKind.AsioExperimental)]
    [InlineData("1", AudioBackendKind.AsioExperimental)]
    [InlineData("Wasapi", AudioBackendKind.Wasapi)]
    [InlineData("7", AudioBackendKind.Wasapi)]
    [InlineData(null, AudioBackendKind.Wasapi)]
    public void StoredBackendNameChoosesTheAdapter(string? stored, AudioBackendKind expected)
    {
        // The parse accepts the enum name, a lower-case alias and the number 1 for ASIO, while an
        // unknown number such as 7, or null, falls back to WASAPI.
        var adapter = AudioBackendFactory.CreateAdapter(AudioBackendFactory.ParseOrDefault(stored));
        Assert.Equal(expected, adapter.Kind);
        Assert.Equal(expected == AudioBackendKind.AsioExperimental, adapter.IsExperimental);
        // The stored string, even an alias or a number, must still be judged to match the adapter
        // built from it.
        Assert.True(AudioBackendDisplayHelper.BackendKindsMatch(stored, adapter.Kind));
    }

    // A Smaart ASIO setup while WASAPI still runs is blocked with the message the resolver maps
    // to "backend not applied"; a missing ASIO driver wins over that.
    [Theory]
    [InlineData(MeasurementSetupKind.SmaartAsioTf, "AsioExperimental", AudioBackendKind.Wasapi, 1, "ASIO-002")]
    [InlineData(MeasurementSetupKind.SmaartAsioTf, "AsioExperimental", AudioBackendKind.Wasapi, 0, "ASIO-001")]
    [InlineData(MeasurementSetupKind.StandardWasapi, "Wasapi", AudioBackendKind.AsioExperimental, 1, "ASIO-002")]
    [InlineData(MeasurementSetupKind.SmaartAsioTf, "AsioExperimental", AudioBackendKind.AsioExperimental, 1, null)]
    public void BackendPreflightBlocksAMismatchedBackend(
        MeasurementSetupKind setup, string selected, AudioBackendKind active, int drivers, string? expectedCode)
    {
        // Zero drivers gives an empty list, which yields ASIO-001 even though the backend mismatch
        // alone would give ASIO-002.
        var names = Enumerable.Range(0, drivers).Select(i => $"Driver {i}").ToList();
        var ok = AudioBackendPreflightGate.TryValidateForMeasure(setup, selected, active, names, out var message);
        // The gate passes exactly when no code is expected, which happens only in the last row,
        // where ASIO is selected, running and has a driver.
        Assert.Equal(expectedCode is null, ok);
        if (expectedCode is not null)
            Assert.Equal(expectedCode, AudioIoUserErrorResolver.ResolvePreflightBlockingMessage(message, null).Code);
    }
}
