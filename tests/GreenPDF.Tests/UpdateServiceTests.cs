/*
 * Tests UpdateService's version comparison and its manifest download. IsNewer is checked for an
 * optional v prefix, numeric parts, prerelease order, an empty saved version and versions that
 * don't parse. FetchLatestAsync is run against a local HttpListener that serves a full manifest at
 * /manifest.json and a manifest without a version at any other path.
 */
using System.Net;
using System.Net.Sockets;
using GreenPDF.Services;

namespace GreenPDF.Tests;

public class UpdateServiceTests
{
    [Fact]
    public void IsNewer_ComparesVersionNumbersWithAnOptionalVPrefixAndThePrereleaseRule()
    {
        Assert.True(UpdateService.IsNewer("v1.2.0", "1.1.9"));
        Assert.False(UpdateService.IsNewer("1.2.0", "V1.2.0"));
        // The second parts decide this one: 1 is below 2, so the 10 in the third part does not
        // make it newer.
        Assert.False(UpdateService.IsNewer("1.1.10", "1.2"));
        // A stable release is newer than its own prerelease, never the other way round.
        Assert.True(UpdateService.IsNewer("1.2.0", "1.2.0-beta1"));
        Assert.False(UpdateService.IsNewer("1.2.0-beta1", "1.2.0"));
        // One prerelease is not counted newer than another of the same version, even though rc
        // sorts after beta alphabetically.
        Assert.False(UpdateService.IsNewer("1.2.0-rc1", "1.2.0-beta1"));
    }

    [Fact]
    public void IsNewer_NoSavedLatestVersionIsNoUpdate()
    {
        // InitUpdateBadge asks with "" when no check has stored a version yet.
        Assert.False(UpdateService.IsNewer("", "1.0.0"));
        // A version that doesn't parse counts as newer only when it differs.
        Assert.True(UpdateService.IsNewer("next", "1.0.0"));
        Assert.False(UpdateService.IsNewer("next", "next"));
    }

    [Fact]
    public async Task FetchLatestAsync_ReadsTheManifestAtTheGivenAddress()
    {
        // The update_manifest_url setting hands MainWindow's check such an address.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 gets a free port, which is released again so HttpListener can take it.
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        // Answers requests in the background until the listener is disposed when the test ends.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                string body = ctx.Request.Url!.AbsolutePath == "/manifest.json"
                    ? """{"version":"1.2.0","download_url":"http://localhost/setup.exe","sha256":"AB12","notes":"Fixes"}"""
                    : """{"download_url":"http://localhost/setup.exe"}""";
                var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });

        var info = await UpdateService.FetchLatestAsync($"http://localhost:{port}/manifest.json");
        Assert.Equal(new UpdateInfo("1.2.0", "http://localhost/setup.exe", "AB12", "Fixes"), info);
        // The answer from any other path has no version, so it yields null.
        Assert.Null(await UpdateService.FetchLatestAsync($"http://localhost:{port}/no-version.json"));
    }
}
