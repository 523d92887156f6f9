/*
 * Checks how the operator header turns I/O facts into status rows. NeedsIoSetup folds backend,
 * device, driver, channel-map and header-health flags into one bool. That bool is then passed as
 * the first argument to both BuildDeviceStatus and BuildRoutingStatus, so a wrong setup verdict
 * shows up in both rows. BuildLevelsStatus is tested apart from the setup verdict, with clipping
 * ranked above hot levels.
 */
using MineLix.Models;
using MineLix.Services.Ui;

namespace MineLix.Tests;

/// <summary>Operator mode status rows (job 25), as the operator header builds them.</summary>
public class AppOperatorStatusTests
{
    [Fact]
    public void WasapiSetupWithBothDevicesShowsReadyRows()
    {
        // The first backend flag is set with both an output and a mic device and header health
        // Ready, the only combination here expected to need no setup.
        var needs = OperatorStatusHelper.NeedsIoSetup(
            isWasapiSetup: true, isSmaartSetup: false, hasOutputDevice: true, hasMicDevice: true,
            hasAsioDriver: false, hasChannelMapError: false, hasAsioInitFailure: false, HeaderIoHealth.Ready);

        Assert.False(needs);
        Assert.Equal(OperatorStatusKind.Ready, OperatorStatusHelper.BuildDeviceStatus(needs, HeaderIoHealth.Ready, false).Kind);
        Assert.Equal(OperatorStatusKind.Ready, OperatorStatusHelper.BuildRoutingStatus(needs, false, false, false).Kind);
        // With every level flag false and no extra value, the levels row reads OK.
        Assert.Equal("OK", OperatorStatusHelper.BuildLevelsStatus(false, false, false, false, false, null).Value);
    }

    [Theory]
    [InlineData(true, false, true, true, true, false, HeaderIoHealth.Error)]      // header error wins
    [InlineData(false, true, true, true, false, false, HeaderIoHealth.Ready)]      // Smaart without ASIO driver
    [InlineData(false, true, true, true, true, true, HeaderIoHealth.Ready)]        // Smaart with a bad channel map
    [InlineData(true, false, true, false, false, false, HeaderIoHealth.Ready)]     // WASAPI without mic
    [InlineData(false, false, true, true, true, false, HeaderIoHealth.Warning)]    // no backend and not ready
    public void MissingPiecesOfTheSetupAskForIoSetup(
        bool wasapi, bool smaart, bool output, bool mic, bool asioDriver, bool mapError, HeaderIoHealth health)
    {
        // Each row leaves out one required piece or passes Error or Warning health, while the
        // init-failure flag stays false, so setup must be asked for whatever the other flags say.
        // The first row shows that Error health outranks an otherwise complete setup.
        var needs = OperatorStatusHelper.NeedsIoSetup(wasapi, smaart, output, mic, asioDriver, mapError, false, health);

        Assert.True(needs);
        var device = OperatorStatusHelper.BuildDeviceStatus(needs, health, false);
        Assert.Equal(OperatorStatusKind.Fail, device.Kind);
        Assert.Equal("Need setup", device.Value);
    }

    [Theory]
    [InlineData(true, false, OperatorStatusKind.Fail, "Clip")]
    [InlineData(false, true, OperatorStatusKind.Warning, "Hot")]
    public void ClippingOutranksHotLevels(bool clip, bool hot, OperatorStatusKind kind, string text)
    {
        // The hot value is passed in two argument positions, so one flag drives both; with clip
        // true and hot false the row must still come out as Fail.
        var row = OperatorStatusHelper.BuildLevelsStatus(clip, false, hot, hot, false, null);

        Assert.Equal(kind, row.Kind);
        Assert.Equal(text, row.Value);
    }

    [Fact]
    public void PendingRestartOrHeaderWarningShowsDeviceWarning()
    {
        Assert.Equal(OperatorStatusKind.Warning, OperatorStatusHelper.BuildDeviceStatus(false, HeaderIoHealth.Ready, true).Kind);
        Assert.Equal(OperatorStatusKind.Warning, OperatorStatusHelper.BuildDeviceStatus(false, HeaderIoHealth.Warning, false).Kind);
        Assert.Equal("REF weak", OperatorStatusHelper.BuildRoutingStatus(false, false, false, true).Value);
    }
}
