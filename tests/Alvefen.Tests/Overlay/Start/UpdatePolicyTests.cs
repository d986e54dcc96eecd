using System.Reflection;
using System.Reflection.Emit;
using Alvefen.Overlay.Services;
using Xunit;

namespace Alvefen.Tests.Overlay.Start;

public sealed class UpdatePolicyTests
{
    [Theory]
    [InlineData(true, false, UpdateCheckTrigger.Manual)]
    [InlineData(false, true, UpdateCheckTrigger.Automatic)]
    [InlineData(false, false, UpdateCheckTrigger.MandatoryOnly)]
    public void StartupTrigger_FollowsTheFlagThenTheSetting(bool manual, bool auto, UpdateCheckTrigger expected) =>
        Assert.Equal(expected, OverlayUpdatePolicy.StartupTrigger(manual, auto));

    [Theory]
    [InlineData(UpdateCheckTrigger.MandatoryOnly, true, true, true)]
    [InlineData(UpdateCheckTrigger.Manual, false, true, true)]
    [InlineData(UpdateCheckTrigger.Automatic, false, false, true)]
    [InlineData(UpdateCheckTrigger.Automatic, false, true, false)]
    [InlineData(UpdateCheckTrigger.MandatoryOnly, false, false, false)]
    public void ShouldOffer_AMandatoryBuildEvenAfterADismissal(UpdateCheckTrigger trigger, bool mandatory, bool attempted, bool offered) =>
        Assert.Equal(offered, OverlayUpdatePolicy.ShouldOffer(trigger, mandatory, attempted));

    [Fact]
    public void ServerRequired_IsMandatoryAndSkipsTheThrottle()
    {
        Assert.True(OverlayUpdatePolicy.IsMandatory(UpdateCheckTrigger.ServerRequired, manifestMandatory: false));
        Assert.True(OverlayUpdatePolicy.IsMandatory(UpdateCheckTrigger.Automatic, manifestMandatory: true));
        Assert.False(OverlayUpdatePolicy.IsMandatory(UpdateCheckTrigger.Manual, manifestMandatory: false));
        Assert.True(OverlayUpdatePolicy.BypassesThrottle(UpdateCheckTrigger.ServerRequired));
        Assert.True(OverlayUpdatePolicy.BypassesThrottle(UpdateCheckTrigger.Manual));
        Assert.False(OverlayUpdatePolicy.BypassesThrottle(UpdateCheckTrigger.Automatic));
    }

    [Fact]
    public void Edition_IsReadFromTheBuildMetadataAndDefaultsToStable()
    {
        var beta = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("BetaBuild"), AssemblyBuilderAccess.Run);
        beta.SetCustomAttribute(new CustomAttributeBuilder(
            typeof(AssemblyMetadataAttribute).GetConstructor([typeof(string), typeof(string)])!, ["OverlayEdition", "DevBeta"]));

        Assert.Equal(OverlayEdition.DevBetaName, OverlayEdition.Read(beta));
        Assert.Equal(OverlayEdition.StableName, OverlayEdition.Read(typeof(UpdatePolicyTests).Assembly));
        Assert.Equal(OverlayEdition.StableName, OverlayEdition.Name);
    }

    [Theory]
    [InlineData("Stable", "Alvefen", "stable", "Alvefen Overlay")]
    [InlineData("devbeta", "Alvefen-DevBeta", "beta", "Alvefen Overlay · DEV BETA")]
    public void Edition_KeepsItsOwnFoldersChannelAndLabel(string edition, string folder, string channel, string decorated)
    {
        Assert.Equal(folder, OverlayEdition.RootFolderFor(edition));
        Assert.Equal(channel, OverlayEdition.ChannelFor(edition));
        Assert.True(OverlayEdition.ChannelMatches(edition, channel.ToUpperInvariant()));
        Assert.False(OverlayEdition.ChannelMatches(edition, channel == "beta" ? "stable" : "beta"));
        Assert.Equal(decorated, OverlayEdition.DecorateFor(edition, "Alvefen Overlay"));
        Assert.Equal(OverlayEdition.LabelFor(edition) ?? " ", OverlayEdition.DecorateFor(edition, " "));
    }

    [Theory]
    [InlineData(" Alvefen Overlay ", "1.4.0 ", "Stable", true)]
    [InlineData("Alvefen Overlay DEV BETA", "1.4.0", "DevBeta", true)]
    [InlineData("Alvefen Overlay DEV BETA", "1.4.0", "Stable", false)]
    [InlineData("Alvefen Overlay", "1.4.1", "Stable", false)]
    [InlineData("Meldevio Overlay", "1.4.0", "Stable", false)]
    public void Edition_InstallsOnlyItsOwnProductAtTheManifestVersion(string product, string version, string running, bool installable) =>
        Assert.Equal(installable, OverlayEdition.IsInstallableUpdate(product, version, running, "1.4.0"));

    [Fact]
    public void Edition_ADefaultBuildIsAnInstallableUpdateAtItsOwnVersion()
    {
        var overlay = typeof(OverlayEdition).Assembly;
        var product = overlay.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
        var version = overlay.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        Assert.True(OverlayEdition.IsInstallableUpdate(product, version, OverlayEdition.Name, overlay.GetName().Version!.ToString(3)));
    }
}
