using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>
/// One entry of the Hub's per-guild member-nickname snapshot: a single
/// Discord user's outside-Hub guild-member nickname. Only ever travels as
/// an element of <see cref="HubGuildNicknamesDto.Members"/>.
/// Display-only — never an identity component.
/// </summary>
public sealed record HubNicknameDto(string DiscordUserId, string Nickname);

/// <summary>
/// One guild's full member-nickname snapshot, returned by GET
/// /api/hub/discord/guilds/{guildId}/member-nicknames. Tenant-owned
/// signed machine-read contract per 046, served through the existing
/// ACESignedHubClient hop — never a standalone end-user route.
///
/// `Complete = false` is a VALID denominator, not an error: it means the
/// Hub has not yet completed a full enumeration for this guild, so
/// `Members` may be partial and the caller must treat absence as "unknown,
/// not confirmed non-member" — consistent with the reconciler's existing
/// Limitation 3 "unknown-counts-as-member" rule. `Complete = true` means
/// the Hub attests `Members` is the guild's full current member-nickname
/// set as of the enumeration, including the member-with-no-nickname
/// global-name fallback (which is never empty) — so a `Complete = true`
/// guild with a user absent from `Members` is a CONFIRMED non-member for
/// nickname matching, unlike a `Complete = false` guild.
///
/// `Members` is nullable ONLY so the endpoint can serve a `Complete = false`
/// body with no meaningful data set — it is never `null` on a `Complete =
/// true` body.
/// </summary>
public sealed record HubGuildNicknamesDto(
    string GuildId,
    bool Complete,
    IReadOnlyList<HubNicknameDto>? Members);
