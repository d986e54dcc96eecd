/*
 * Three consent text fields plus the time the confirmation expires.
 */
using System;

namespace Alvefen.Contracts;

public sealed record ShopDiscordConfirmDto(
    string ConsentDe,
    string ConsentEn,
    string ConsentPl,
    DateTimeOffset ExpiresAt);
