/*
 * Tests UpdateService.CheckForUpdatesAsync against a current version of 1.10.0. Service uses
 * reflection to replace the private _httpClient field with a client whose handler answers every
 * request with the given status and a JSON body carrying the given version. The field name
 * therefore has to match UpdateService.
 */
using System.Net;
using System.Reflection;
using System.Text;
using BatchPrinter.Services;
using Xunit;

namespace BatchPrinter.Tests;

/// <summary>
/// The update check, with the test answering in place of the update server, which can't be had
/// here: the service's own HttpClient gets a handler that answers as that server would.
/// </summary>
public class UpdateServiceTests
{
    private sealed class UpdateServerHandler(HttpStatusCode status, string version) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The download URL embeds the version, which lets the newer-version test check that it
            // is passed through unchanged.
            var json = $$"""{"version":"{{version}}","downloadUrl":"https://updates.example/BatchPrinter-{{version}}.exe","releaseNotes":"Fixes"}""";
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }
    }

    private static UpdateService Service(HttpStatusCode status, string version)
    {
        var service = new UpdateService();
        typeof(UpdateService).GetField("_httpClient", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(service, new HttpClient(new UpdateServerHandler(status, version)));
        return service;
    }

    [Fact]
    public async Task ANewerVersionIsOffered()
    {
        var update = await Service(HttpStatusCode.OK, "1.10.1").CheckForUpdatesAsync("1.10.0");

        Assert.NotNull(update);
        Assert.Equal("1.10.1", update.Version);
        Assert.Equal("https://updates.example/BatchPrinter-1.10.1.exe", update.DownloadUrl);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, "1.9.9")]
    [InlineData(HttpStatusCode.OK, "1.10.0")]
    [InlineData(HttpStatusCode.InternalServerError, "1.10.1")]
    public async Task NoUpdateForAnOlderOrTheSameVersionOrAServerError(HttpStatusCode status, string version)
    {
        Assert.Null(await Service(status, version).CheckForUpdatesAsync("1.10.0"));
    }
}
