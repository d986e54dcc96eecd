/*
 * Turns the result of a deployment script into what an operator sees: a status, a flag saying
 * whether an automatic rollback happened, and a German message. `For` combines the exit code with
 * the requested action and with the app's display name from `AppDisplayName`. `ShortVersion`
 * shortens version strings for display on its own. The constants are fixed messages, and `For`
 * reuses `LockBusy` for exit code 90.
 */
namespace Alvefen.Contracts;

/// <summary>
/// Operator-facing user strings for the deployment/rollback outcome.
/// Maps a deployment script exit code, together with the requested action
/// (deploy / dry-run / restore), to a (status, rollback flag, message)
/// outcome. Unknown exit codes fall into the
/// "Deployment-Skript abgebrochen (Exit n)" default.
/// </summary>
public static class DeploymentOutcomeText
{
    /// <summary>
    /// Also returned by `For` as the message for exit code 90.
    /// </summary>
    public const string LockBusy = "Ein Deployment läuft bereits.";
    /// <summary>
    /// Same wording as the ending written inline in the messages for exit codes 40, 50 and 60.
    /// </summary>
    public const string RolledBackSuffix = " Automatischer Rollback erfolgreich — vorheriger Stand läuft.";

    public const string TimedOut = "Zeitüberschreitung — manuelle Prüfung erforderlich";
    public const string RunnerStopped = "Deploy-Runner wurde während des Jobs beendet — Dienststatus prüfen.";
    public const string NotPickedUp = "Deploy-Runner hat den Auftrag nicht übernommen.";
    public const string InvalidRequest = "Ungültiger Auftrag";

    public const string RunnerLost = "Deploy-Runner antwortet nicht — Dienststatus prüfen.";

    /// <summary>
    /// Keys not listed are returned unchanged, so "worker" displays as "worker".
    /// </summary>
    public static string AppDisplayName(string appKey) => appKey switch
    {
        "api" => "Platform API",
        "admin" => "Owner Admin",
        "panel" => "Customer Panel",
        "player-panel" => "Player Panel",
        "website" => "Website",
        "bot" => "Discord Bot",
        _ => appKey,
    };

    /// <summary>
    /// Formats a version of the form <c>date+hash</c> as the date part plus
    /// up to the first 7 characters of the hash in parentheses; bounded to
    /// 48 chars.
    /// </summary>
    public static string? ShortVersion(string? version)
    {
        // Null, empty or whitespace-only input gives null rather than an empty string.
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        // Only a '+' after the first character counts as a separator, so "+abc" is kept whole as
        // the date part with no hash.
        var plus = version.IndexOf('+');
        var date = plus > 0 ? version[..plus] : version;
        var hash = plus > 0 ? version[(plus + 1)..] : null;
        // For "v1+0123456789" this gives "v1 (0123456)". A trailing '+' leaves an empty hash, so
        // "v1+" gives just "v1".
        var text = hash is { Length: > 0 } ? $"{date} ({hash[..Math.Min(7, hash.Length)]})" : date;
        // The cut at 48 characters can fall inside the parenthesised hash.
        return text.Length <= 48 ? text : text[..48];
    }

    public static Outcome For(string action, int exitCode, string appKey, TimeSpan duration)
    {
        // Rounds to whole seconds and clamps negative durations to 0. Math.Round rounds halves to
        // even, so 2.5 s shows as 2 and 12.6 s as 13.
        var seconds = Math.Max(0, (int)Math.Round(duration.TotalSeconds));
        var app = AppDisplayName(appKey);
        // Exact, case-sensitive match; any other action string is treated as a normal deploy.
        var isDryRun = action == "dry-run";
        var isRestore = action == "restore";
        // Guarded arms must stay above their unguarded twins for 0 and 80, or the dry-run and
        // restore messages would never be chosen. Only 40, 50 and 60 report RolledBack with the
        // flag set; 70, a failed rollback, is Failed with the flag false.
        return exitCode switch
        {
            0 when isDryRun => new Outcome(
                DeploymentJobStatus.Succeeded,
                false,
                "Prüfung bestanden — alle Vorprüfungen erfüllt."),
            0 when isRestore => new Outcome(
                DeploymentJobStatus.Succeeded,
                false,
                "Rollback erfolgreich."),
            0 => new Outcome(
                DeploymentJobStatus.Succeeded,
                false,
                $"Deployment erfolgreich, Dauer: {seconds} s"),
            40 => new Outcome(
                DeploymentJobStatus.RolledBack,
                true,
                $"Dateiaustausch fehlgeschlagen. Automatischer Rollback erfolgreich — vorheriger Stand läuft."),
            50 => new Outcome(
                DeploymentJobStatus.RolledBack,
                true,
                $"Start von {app} fehlgeschlagen. Automatischer Rollback erfolgreich — vorheriger Stand läuft."),
            60 => new Outcome(
                DeploymentJobStatus.RolledBack,
                true,
                $"Healthcheck für {app} fehlgeschlagen. Automatischer Rollback erfolgreich — vorheriger Stand läuft."),
            70 => new Outcome(
                DeploymentJobStatus.Failed,
                false,
                $"Rollback fehlgeschlagen — {app} benötigt manuelle Prüfung."),
            10 => new Outcome(
                DeploymentJobStatus.Failed,
                false,
                "Build fehlgeschlagen — nichts geändert."),
            20 => new Outcome(
                DeploymentJobStatus.Failed,
                false,
                "Backup fehlgeschlagen — nichts geändert."),
            30 => new Outcome(
                DeploymentJobStatus.Failed,
                false,
                "Stoppen fehlgeschlagen — bisherige Version läuft weiter."),
            80 when isDryRun => new Outcome(
                DeploymentJobStatus.Failed,
                false,
                "Prüfung: Probleme gefunden — Details im Log."),
            80 => new Outcome(
                DeploymentJobStatus.Failed,
                false,
                "Vorprüfung fehlgeschlagen — nichts geändert."),
            90 => new Outcome(
                DeploymentJobStatus.Failed,
                false,
                LockBusy),
            _ => new Outcome(
                DeploymentJobStatus.Failed,
                false,
                $"Deployment-Skript abgebrochen (Exit {exitCode}) — Details im Log."),
        };
    }

    /// <summary>
    /// Result of `For`: the job status, whether an automatic rollback ran, and the operator
    /// message.
    /// </summary>
    public sealed record Outcome(DeploymentJobStatus Status, bool RollbackPerformed, string Message);
}
