/*
 * Runs RdpSessionConfigurator.ConfigureSession on a fresh client and reads back what it set:
 * colour-depth presets, the font-smoothing override, multimonitor spanning, drive redirection from
 * a shared folder, and doing nothing on null input.
 */
using AxMSTSCLib;
using MSTSCLib;
using Xunit;

namespace TelsaRo.RdpSidecar.Tests;

public class RdpSessionConfiguratorTests
{
    private static IMsRdpClientAdvancedSettings7 Configure(SidecarOptions options, bool isMultimonitor, out AxMsRdpClient9NotSafeForScripting client)
    {
        client = new AxMsRdpClient9NotSafeForScripting();
        RdpSessionConfigurator.ConfigureSession(client, options, isMultimonitor);
        // The cast works because AdvancedSettings2 also exposes the version-7 settings, where
        // NetworkConnectionType is found.
        return (IMsRdpClientAdvancedSettings7)client.AdvancedSettings2;
    }

    [Theory]
    [InlineData(32, 0x180, 6u)]
    [InlineData(24, 0x80, 4u)]
    [InlineData(16, 0x87, 2u)]
    [InlineData(15, 0x6F, 2u)]
    public void ColorDepthPresetSetsPerformanceFlagsAndNetworkType(int depth, int flags, uint netType)
    {
        var adv = Configure(new SidecarOptions { ColorDepth = depth }, false, out var client);
        Assert.Equal(flags, adv.PerformanceFlags);
        Assert.Equal(netType, adv.NetworkConnectionType);
        Assert.Equal(depth, client.ColorDepth);
    }

    [Fact]
    public void FontSmoothingOverridesPresetBothWays()
    {
        // The expected values differ from the 15- and 32-bit presets only by 0x80, so
        // FontSmoothing must set or clear that one bit whatever the preset says.
        Assert.Equal(0xEF, Configure(new SidecarOptions { ColorDepth = 15, FontSmoothing = true }, false, out _).PerformanceFlags);
        Assert.Equal(0x100, Configure(new SidecarOptions { ColorDepth = 32, FontSmoothing = false }, false, out _).PerformanceFlags);
    }

    [Fact]
    public void MultimonitorSpansScreensAndTurnsSmartSizingOff()
    {
        var options = new SidecarOptions { SmartSizing = true };
        Assert.True(Configure(options, false, out _).SmartSizing);

        // These are the same options as above, so SmartSizing turning false comes from
        // isMultimonitor alone.
        var adv = Configure(options, true, out var client);
        Assert.False(adv.SmartSizing);
        Assert.True(client.FullScreen);
        Assert.True(((IMsRdpClientNonScriptable5)client.GetOcx()).UseMultimon);
    }

    [Fact]
    public void SharedFolderPathTurnsDriveRedirectionOn()
    {
        var options = new SidecarOptions { RedirectDrives = false, ShareFolders = true };
        // ShareFolders with an empty path leaves RedirectDrives off, and setting the path on the
        // next line turns it on.
        Assert.False(Configure(options, false, out _).RedirectDrives);
        options.SharedFolderPath = @"C:\Compartida";
        Assert.True(Configure(options, false, out _).RedirectDrives);
    }

    [Fact]
    public void NullClientOrOptionsChangesNothing()
    {
        // Each call must return without throwing, and the second client keeps its default Server
        // and port, which shows nothing was written.
        RdpSessionConfigurator.ConfigureSession(null!, new SidecarOptions { Host = "srv" });
        var client = new AxMsRdpClient9NotSafeForScripting();
        RdpSessionConfigurator.ConfigureSession(client, null!);
        Assert.Equal("", client.Server);
        Assert.Equal(3389, client.AdvancedSettings2.RDPPort);
    }
}
