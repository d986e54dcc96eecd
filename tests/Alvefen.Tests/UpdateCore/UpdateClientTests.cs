using System.Net;
using System.Text;
using Alvefen.Overlay.UpdateCore;
using Xunit;

namespace Alvefen.Tests.UpdateCore;

[Collection(UpdateDataRootCollection.Name)]
public sealed class UpdateClientTests : UpdateDataRoot
{
    private const string ManifestUrl = "https://updates.example.test/stable/latest.json";
    private static readonly byte[] Release = Encoding.UTF8.GetBytes("the 1.3.0 overlay");

    /// <summary>Serves the manifest at its URL and the release at 'files/overlay.exe' beside it.</summary>
    private sealed class Server(HttpStatusCode status, string manifest) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(request.RequestUri!.AbsolutePath switch
            {
                "/stable/latest.json" => new HttpResponseMessage(status) { Content = new StringContent(manifest) },
                "/stable/files/overlay.exe" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Release) },
                _ => new HttpResponseMessage(HttpStatusCode.NotFound),
            });
    }

    private static string Manifest(string version, bool mandatory = false, string? sha = null, long? size = null)
        => $$"""{"version":"{{version}}","url":"files/overlay.exe","size":{{size ?? Release.Length}},"sha256":"{{sha ?? Sha256(Release).ToUpperInvariant()}}","mandatory":{{(mandatory ? "true" : "false")}}}""";

    [Theory]
    [InlineData("1.9.0", "1.10.0", false, UpdateState.UpdateAvailable)]
    [InlineData("1.3.0", "1.3.0", false, UpdateState.UpToDate)]
    [InlineData("1.3.0", "1.3.0-beta.2", true, UpdateState.UpToDate)]
    [InlineData("1.3.0-beta.2", "1.3.0", true, UpdateState.UpdateAvailable)]
    public async Task Check_OffersOnlyABuildOfHigherPrecedence(string running, string published, bool mandatory, UpdateState expected)
    {
        using var client = new UpdateClient(ManifestUrl, running, "stable", new Server(HttpStatusCode.OK, Manifest(published, mandatory)));

        var found = await client.CheckAsync();

        Assert.Equal(expected, client.State);
        Assert.Same(client.Available, found);
        if (found is not null)
        {
            Assert.Equal(mandatory, found.IsMandatoryFor(running));
            Assert.Equal(Sha256(Release), found.Sha256);
        }
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, "not json")]
    [InlineData(HttpStatusCode.OK, """{"version":"1.4.0","size":10,"sha256":"00"}""")]
    [InlineData(HttpStatusCode.OK, "1.4")]
    [InlineData(HttpStatusCode.OK, "sha")]
    [InlineData(HttpStatusCode.ServiceUnavailable, "")]
    public async Task Check_FailsOnABadManifest(HttpStatusCode status, string manifest)
    {
        manifest = manifest switch
        {
            "1.4" => Manifest("1.4"),
            "sha" => Manifest("1.4.0", sha: "xyz"),
            _ => manifest,
        };
        using var client = new UpdateClient(ManifestUrl, "1.3.0", "stable", new Server(status, manifest));

        await Assert.ThrowsAnyAsync<Exception>(() => client.CheckAsync());

        Assert.Equal(UpdateState.Failed, client.State);
        Assert.Null(client.Available);
    }

    [Fact]
    public async Task Download_WritesTheVerifiedReleaseToItsReadyFile()
    {
        using var client = new UpdateClient(ManifestUrl, "1.2.0", "stable", new Server(HttpStatusCode.OK, Manifest("1.3.0")));
        var manifest = (await client.CheckAsync())!;
        var reports = new List<double>();

        var ready = await client.DownloadAsync(manifest, new SyncProgress(reports));

        Assert.Equal(Path.Combine(Root, "Updates", "1.3.0", "Alvefen.Overlay.ready"), ready);
        Assert.Equal(Release, File.ReadAllBytes(ready));
        Assert.Equal(100, reports[^1]);
        Assert.Equal(UpdateState.ReadyToInstall, client.State);

        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(manifest with { Size = Release.Length + 1 }));
        Assert.Equal(UpdateState.Failed, client.State);
    }

    [Theory]
    [InlineData(1, false)]
    [InlineData(0, true)]
    public async Task Verify_RefusesAWrongSizeOrHash(int extraSize, bool wrongHash)
    {
        var file = Path.Combine(Root, "release.ready");
        File.WriteAllBytes(file, Release);
        await UpdateSecurity.VerifyAsync(file, Release.Length, Sha256(Release));

        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateSecurity.VerifyAsync(
            file, Release.Length + extraSize, wrongHash ? Sha256(Release.Reverse().ToArray()) : Sha256(Release)));
    }

    private sealed class SyncProgress(List<double> reports) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => reports.Add(value.Percentage);
    }
}
