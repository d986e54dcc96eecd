/*
 * Pairs a session token string with its expiry time, a DateTimeOffset that keeps its UTC offset.
 */
using System;

namespace Alvefen.Contracts;

public sealed record SessionExchangeResponseDto(
    string SessionToken,
    DateTimeOffset ExpiresAt);
