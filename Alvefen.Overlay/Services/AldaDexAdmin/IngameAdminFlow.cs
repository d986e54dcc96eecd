using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// Die Grant/Revoke-Sequenz einer In-Game-Admin-Zeile (45-05 §3.4.2–§3.4.4).
///
/// Extrahiert aus <c>IngameAdminViewModel</c> (<c>Toggle</c> + <c>RunToggleAsync</c>
/// + <c>Verify</c>), damit sie ohne WPF-View-Modell-Konstruktion testbar ist.
/// Das hier zu prüfende Verhalten ist eine Sicherheitsinvariante:
///
/// <para><b>EIN Klick = EINE Intent-Kommando.</b> Ein Fehlschlag wird
/// <b>nicht</b> automatisch wiederholt.</para>
///
/// <para>Auch der Nachlese wiederholt die ANFORDERUNG nicht: er prüft nur, ob
/// <c>aldaDex:globalAdmin</c> die angeforderte Richtung zeigt.</para>
/// </summary>
public sealed class IngameAdminFlow
{
    /// <summary>
    /// Nachlese (45-05 §3.4.3): <c>3</c> Prüfungen, also 2 Wartezeiten.
    /// </summary>
    public const int ReadbackAttempts = 3;

    /// <summary>Abstand der Nachlese-Prüfungen.</summary>
    public static readonly TimeSpan ReadbackInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Injectable so the two readback waits can be replaced. It defaults to Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    // Liest den AldaDex-Staff-Stand samt roher Serverantwort.
    private readonly Func<CancellationToken, Task<(AldaDexStaffPageState? State, string? RawResponse)>> _read;

    // setOverlayMemberIngameAdmin: Mitglied, Zielzustand, Abbruch.
    private readonly Func<string, bool, CancellationToken, Task<AdminActionResult>> _write;

    // Stabiler Fehlercode (AdminActionResult.ErrorCode) -> Klartext.
    // Null-sicher behandeln: fehlgeschlagene Requests haben nicht immer einen Fehlercode.
    private readonly Func<string?, string> _describeError;

    // Meldet den Verlauf dem Server (45-06 §3.25). Ohne Report bleibt es still.
    // Ein Berichtsproblem ändert weder den UI-Text noch startet es den Nachlese neu.
    private readonly Func<string, IngameAdminResultDto, AldaDexStaffPageState?, CancellationToken, Task>? _report;

    public IngameAdminFlow(
        Func<CancellationToken, Task<(AldaDexStaffPageState? State, string? RawResponse)>> read,
        Func<string, bool, CancellationToken, Task<AdminActionResult>> write,
        Func<string?, string> describeError,
        Func<string, IngameAdminResultDto, AldaDexStaffPageState?, CancellationToken, Task>? report = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _read = read;
        _write = write;
        _describeError = describeError;
        _report = report;
        _delay = delay ?? Task.Delay;
    }

    /// <summary>Zeilenstatus aus der letzten PAKETIERTEN Lesung.</summary>
    public static IngameAdminRowStatus StatusOf(AldaDexStaffPageMember? member)
    {
        // ViaPerms wins even when IngameAdmin is false or null.
        if (member is null) return IngameAdminRowStatus.Unknown;
        // Reihenfolge ist Semantik: „Aktiv über Perms" geht vor.
        if (member.IngameAdminViaPerms == true) return IngameAdminRowStatus.ViaPerms;
        if (member.IngameAdmin == true) return IngameAdminRowStatus.Active;
        if (member.IngameAdmin == false) return IngameAdminRowStatus.Inactive;
        // IngameAdmin null without perms gives Unknown.
        return IngameAdminRowStatus.Unknown;
    }

    /// <summary>Statustext. Nie „Wahr/Falsch".</summary>
    public static string StatusText(IngameAdminRowStatus status) => status switch
    {
        IngameAdminRowStatus.Active => IngameAdminTexts.StatusActive,
        IngameAdminRowStatus.Inactive => IngameAdminTexts.StatusInactive,
        IngameAdminRowStatus.ViaPerms => IngameAdminTexts.StatusViaPerms,
        IngameAdminRowStatus.Updating => IngameAdminTexts.StatusUpdating,
        IngameAdminRowStatus.Error => IngameAdminTexts.StatusError,
        _ => IngameAdminTexts.StatusUnknown,
    };

    /// <summary>Seitensperre. Null = die Seite ist bedienbar.</summary>
    public static string? PageBlockReason(
        AldaDexStaffPageState page, bool aldaDexOwner, bool canWrite)
    {
        // Both the server flag and the local aldaDexOwner must hold. The order decides the
        // message: a non-owner with the feature off sees OwnerOnly.
        if (!page.IsOwner) return IngameAdminTexts.OwnerOnly;
        if (!aldaDexOwner) return IngameAdminTexts.OwnerOnly;
        if (!page.IngameAdminFeature) return IngameAdminTexts.FeatureOff;
        if (!canWrite) return IngameAdminTexts.NoPermission;
        return null;
    }

    /// <summary>Zeilensperre. Null = der Schalter ist bedienbar.</summary>
    public static string? MemberBlockReason(AldaDexStaffPageMember member)
    {
        // Perms haben Vorrang (45-05 §3.4.2): ein Schalter wäre irrelevant.
        if (member.IngameAdminViaPerms == true)
            return IngameAdminTexts.ViaPerms;

        // Unbekannter Stand (`ingameAdmin: null`) bleibt gesperrt.
        if (member.IngameAdmin is null)
            return IngameAdminTexts.Unknown;

        // Reached only when perms do not apply and IngameAdmin is true or false.
        return null;
    }

    /// <summary>
    /// Das ganze Sicherheitsverhalten einer Zeile: lesen → Korrelieren →
    /// Intent anfordern (NIE direkt schreiben) → Nachlese.
    /// </summary>
    public async Task<IngameAdminChangeOutcome> ChangeAsync(
        string memberId, bool enabled, CancellationToken ct)
    {
        // A null state means the read failed; nothing is sent then. The raw response is not used
        // in this method.
        var (read, _) = await _read(ct);
        if (read is null)
            return NotSent(IngameAdminTexts.ReadFailed, null);

        // Auf den frisch gelesenen Stand korrelieren (C5).
        var member = read.Members.FirstOrDefault(m => m.Id == memberId);
        if (member is null)
            return NotSent(IngameAdminTexts.MemberGone, read);

        // The page checks are repeated against the fresh read, not the state the switch was drawn
        // from, since ownership or the feature flag may have changed meanwhile. aldaDexOwner and
        // canWrite are not rechecked here.
        if (!read.IsOwner)
            return NotSent(IngameAdminTexts.OwnerOnly, read);
        if (!read.IngameAdminFeature)
            return NotSent(IngameAdminTexts.FeatureOff, read);

        var block = MemberBlockReason(member);
        if (block is not null)
            return NotSent(block, read);

        // Der Schalter zeigt bereits den Zielzustand: KEIN Request
        // (45-05 §3.4.2).
        var previous = member.IngameAdmin!.Value;
        // MemberBlockReason returning null above guarantees IngameAdmin has a value, so the
        // `.Value` just before this line cannot throw.
        if (previous == enabled)
            return NotSent(
                enabled ? IngameAdminTexts.AlreadyGranted : IngameAdminTexts.AlreadyRevoked,
                read, previous);

        // The only write in this method. It runs at most once per call, whatever the result, and
        // the readback below never repeats it.
        var result = await _write(memberId, enabled, ct);

        if (!result.Success)
        {
            // Unbekannte Codes sowie `action_rejected` und `permission_denied`
            // gelten als Ablehnung, alle übrigen bekannten Codes als Fehler.
            var rejected = !AdminActionErrorCodes.IsKnown(result.ErrorCode)
                           || result.ErrorCode is "action_rejected" or "permission_denied";
            // Example: an unrecognised code becomes "Rejected", and a recognised code other than
            // those two becomes "Failed". No readback follows a failed write.
            var status = rejected ? "Rejected" : "Failed";
            var errorText = _describeError(result.ErrorCode);
            await ReportAsync(memberId,
                new IngameAdminResultDto(enabled, previous, status, errorText),
                read, ct);
            return new IngameAdminChangeOutcome(true, false, errorText, status, previous, read);
        }

        // Nachlese: höchstens ReadbackAttempts Prüfungen im Abstand von
        // ReadbackInterval, die Anforderung selbst wird nicht wiederholt.
        AldaDexStaffPageState? latestSeen = null;
        // Attempt 0 reads at once. The delay runs only before attempts 1 and 2, so with 3 attempts
        // and 2 s there are at most 4 s of waiting plus three reads.
        for (var attempt = 0; attempt < ReadbackAttempts; attempt++)
        {
            if (attempt > 0)
                await _delay(ReadbackInterval, ct);
            var (check, raw) = await _read(ct);
            // A failed read still uses up an attempt. latestSeen keeps the last successful read
            // and stays null if all three fail.
            if (check is null) continue;
            latestSeen = check;
            // If the member is missing from this read, found is null and the comparison below is
            // false, so it counts as not yet visible.
            var found = check.Members.FirstOrDefault(m => m.Id == memberId);
            // Nur „der Server bestätigt den Zielzustand“ (45-05 §3.4.3).
            if (found?.IngameAdmin == enabled)
            {
                var status = enabled ? "Granted" : "Revoked";
                var text = enabled ? IngameAdminTexts.Granted : IngameAdminTexts.Revoked;
                await ReportAsync(memberId,
                    new IngameAdminResultDto(enabled, previous, status, null),
                    check, ct);
                return new IngameAdminChangeOutcome(
                    true, true, text, status, previous, check);
            }
        }

        // Kein Fehler: der Snapshot hinkt vermutlich noch (NotVisible,
        // 45-05 §9 Nr.8). Berichtet wird mit dem zuletzt gelesenen Stand.
        await ReportAsync(memberId,
            new IngameAdminResultDto(enabled, previous, "NotVisible", "readback mismatch"),
            latestSeen, ct);
        // The write was sent (first flag true) but not confirmed. The state passed on may be null.
        return new IngameAdminChangeOutcome(
            true, false, IngameAdminTexts.NotVisible, "NotVisible", previous, latestSeen);
    }

    /// <summary>
    /// The first flag false means no write was sent. The status stays null because nothing was
    /// reported.
    /// </summary>
    private static IngameAdminChangeOutcome NotSent(
        string message, AldaDexStaffPageState? read, bool? previous = null) =>
        new(false, false, message, null, previous, read);

    // Serverberichts-Exceptions dürfen den UI-Text und den Nachlese nicht
    // treffen (45-06 §3.25.8); nur ein Abbruch wird durchgereicht.
    private async Task ReportAsync(
        string memberId, IngameAdminResultDto dto, AldaDexStaffPageState? lastRead, CancellationToken ct)
    {
        if (_report is null) return;
        // Report failures are swallowed so they cannot change the outcome. Cancellation still
        // propagates and ends ChangeAsync.
        try { await _report(memberId, dto, lastRead, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }
}
