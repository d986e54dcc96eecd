using Alvefen.Overlay.Services;
using Alvefen.Overlay.UpdateCore;
using Alvefen.Tests.UpdateCore;
using Xunit;

namespace Alvefen.Tests.Overlay.Start;

[Collection(UpdateDataRootCollection.Name)]
public sealed class UpdateSourceTests : UpdateDataRoot
{
    [Fact]
    public async Task Without_a_source_the_updater_checks_nothing_and_a_plain_http_source_is_refused_unless_local()
    {
        using var disabled = new UpdateClient(null, "1.0.0", "stable");
        Assert.False(disabled.IsConfigured);
        Assert.Null(await disabled.CheckAsync());
        Assert.Equal(UpdateState.Idle, disabled.State);

        Assert.Throws<InvalidDataException>(() => new UpdateClient("http://updates.example.test/latest.json", "1.0.0", "stable"));
        using var local = new UpdateClient("http://127.0.0.1:5255/latest.json", "1.0.0", "stable");
        Assert.True(local.IsConfigured);
    }

    [Fact]
    public void A_version_counts_as_attempted_only_while_an_install_instruction_for_it_is_left()
    {
        using var client = new UpdateClient(null, "1.0.0", "stable");
        var folder = Directory.CreateDirectory(Path.Combine(UpdatePaths.Root, "1.2.0")).FullName;
        File.WriteAllText(Path.Combine(folder, "Alvefen.Overlay.ready"), "x");
        Assert.False(client.PreviouslyAttempted("1.2.0"));
        File.WriteAllText(Path.Combine(folder, "0123.instruction.json"), "{}");
        Assert.True(client.PreviouslyAttempted("1.2.0"));
        Assert.False(client.PreviouslyAttempted("1.3.0"));
    }

    [Theory]
    [InlineData("Alvefen.Overlay.exe", true)]
    [InlineData("Alvefen.Overlay.Beta.EXE", true)]
    [InlineData("Alvefen.Overlay.Updater.exe", false)]
    [InlineData("Alvefen.Overlay.dll", false)]
    [InlineData("Other.exe", false)]
    public void Only_the_overlay_executable_itself_is_replaced_by_a_self_update(string file, bool replaceable)
    {
        var root = UpdatePaths.DataRoot; // the service's first use points the data root at the edition's folder
        try { Assert.Equal(replaceable, AlvefenUpdateService.IsSelfUpdatableExeName(file)); }
        finally { UpdatePaths.DataRoot = root; }
    }
}
