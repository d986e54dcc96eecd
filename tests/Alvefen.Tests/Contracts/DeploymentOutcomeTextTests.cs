using Alvefen.Contracts;
using Xunit;

namespace Alvefen.Tests.Contracts;

public class DeploymentOutcomeTextTests
{
    [Fact]
    public void For_a_successful_deploy_reports_the_rounded_duration()
    {
        var outcome = DeploymentOutcomeText.For("deploy", 0, "api", TimeSpan.FromSeconds(41.6));
        Assert.Equal(new DeploymentOutcomeText.Outcome(DeploymentJobStatus.Succeeded, false, "Deployment erfolgreich, Dauer: 42 s"), outcome);
    }

    [Theory]
    [InlineData("dry-run", 0, DeploymentJobStatus.Succeeded, false, "Prüfung bestanden")]
    [InlineData("restore", 0, DeploymentJobStatus.Succeeded, false, "Rollback erfolgreich.")]
    [InlineData("deploy", 10, DeploymentJobStatus.Failed, false, "Build fehlgeschlagen")]
    [InlineData("deploy", 20, DeploymentJobStatus.Failed, false, "Backup fehlgeschlagen")]
    [InlineData("deploy", 30, DeploymentJobStatus.Failed, false, "Stoppen fehlgeschlagen")]
    [InlineData("deploy", 40, DeploymentJobStatus.RolledBack, true, "Dateiaustausch fehlgeschlagen")]
    [InlineData("deploy", 50, DeploymentJobStatus.RolledBack, true, "Start von Discord Bot fehlgeschlagen")]
    [InlineData("deploy", 60, DeploymentJobStatus.RolledBack, true, "Healthcheck für Discord Bot fehlgeschlagen")]
    [InlineData("deploy", 70, DeploymentJobStatus.Failed, false, "Rollback fehlgeschlagen — Discord Bot")]
    [InlineData("dry-run", 80, DeploymentJobStatus.Failed, false, "Prüfung: Probleme gefunden")]
    [InlineData("deploy", 80, DeploymentJobStatus.Failed, false, "Vorprüfung fehlgeschlagen")]
    [InlineData("deploy", 90, DeploymentJobStatus.Failed, false, DeploymentOutcomeText.LockBusy)]
    [InlineData("restore", 7, DeploymentJobStatus.Failed, false, "Deployment-Skript abgebrochen (Exit 7)")]
    public void For_maps_each_exit_code_and_action(string action, int exitCode, DeploymentJobStatus status, bool rolledBack, string messageStart)
    {
        var outcome = DeploymentOutcomeText.For(action, exitCode, "bot", TimeSpan.Zero);
        Assert.Equal((status, rolledBack), (outcome.Status, outcome.RollbackPerformed));
        Assert.StartsWith(messageStart, outcome.Message);
    }

    [Fact]
    public void For_never_reports_a_negative_duration()
    {
        Assert.EndsWith("Dauer: 0 s", DeploymentOutcomeText.For("deploy", 0, "api", TimeSpan.FromSeconds(-3)).Message);
    }

    [Theory]
    [InlineData("api", "Platform API")]
    [InlineData("player-panel", "Player Panel")]
    [InlineData("custom-app", "custom-app")]
    public void AppDisplayName_names_known_apps_and_passes_others_through(string key, string name) =>
        Assert.Equal(name, DeploymentOutcomeText.AppDisplayName(key));

    [Theory]
    [InlineData(null, null)]
    [InlineData("  ", null)]
    [InlineData("20240501.1+abcdef123456", "20240501.1 (abcdef1)")]
    [InlineData("20240501.1+abc", "20240501.1 (abc)")]
    [InlineData("20240501.1+", "20240501.1")]
    [InlineData("20240501.1", "20240501.1")]
    [InlineData("+abcdef123", "+abcdef123")]
    public void ShortVersion_keeps_the_date_and_a_short_hash(string? version, string? expected) =>
        Assert.Equal(expected, DeploymentOutcomeText.ShortVersion(version));

    [Fact]
    public void ShortVersion_is_bounded_to_48_characters()
    {
        Assert.Equal(new string('v', 48), DeploymentOutcomeText.ShortVersion(new string('v', 60)));
    }
}
