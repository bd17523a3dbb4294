/*
 * Drives LicenseService's check, activation and deactivation against a local HTTP server that
 * refuses everything, and against a port with no listener. A refusal must give ErrorCode "error"
 * and a message naming the refused action. The empty port must give "NETWORK_ERROR", so the two
 * kinds of failure stay distinguishable.
 */
using System.Net;
using System.Net.Sockets;
using BatchPrinter.Services;
using LicenseServer;
using Xunit;

namespace BatchPrinter.Tests;

/// <summary>
/// The activation job against the licence server's stand-in (stubs/LicenseServer), which refuses
/// every request.
/// </summary>
public class LicenseServiceTests
{
    private static string FreeLoopbackUrl()
    {
        // Port 0 lets the system pick a free port; the listener is stopped again so the returned
        // URL points at a port nothing holds.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    private static LicenseService Service(string url) =>
        new LicenseService(url, LicenseConfig.GetSecretKey(), LicenseConfig.GetItemReference());

    [Fact]
    public async Task TheServerRefusesCheckActivationAndDeactivation()
    {
        var url = FreeLoopbackUrl();
        using var server = RefusingLicenseServer.Start(url);
        var service = Service(url);

        var check = await service.CheckLicenseAsync("ABCD-EFGH-1234");
        Assert.False(check.IsValid);
        Assert.Equal("error", check.ErrorCode);
        Assert.Contains("refuses slm_check", check.Message);

        var activation = await service.ActivateLicenseAsync("ABCD-EFGH-1234");
        Assert.False(activation.Success);
        Assert.Contains("refuses slm_activate", activation.Message);

        var deactivation = await service.DeactivateLicenseAsync("ABCD-EFGH-1234");
        Assert.False(deactivation.Success);
        Assert.Contains("refuses slm_deactivate", deactivation.Message);
    }

    [Fact]
    public async Task NoServerListeningIsANetworkError()
    {
        // No server is started on this URL, so the request cannot connect.
        var check = await Service(FreeLoopbackUrl()).CheckLicenseAsync("ABCD-EFGH-1234");

        Assert.False(check.IsValid);
        Assert.Equal("NETWORK_ERROR", check.ErrorCode);
    }
}
