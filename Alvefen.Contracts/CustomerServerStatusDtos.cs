namespace Alvefen.Contracts;

/// <summary>
/// Operator-safe operational status for one customer server. Does not carry
/// client instance identity or encrypted connection values, so it is also
/// safe to return to the customer portal.
/// </summary>
public sealed record CustomerServerStatusDto(
    Guid Id,
    string DisplayName,
    bool Active,
    string Connection,
    DateTimeOffset? LastSuccessfulConnection);

/// <summary>
/// Creates a dedicated customer server. The platform generates the server's
/// client instance identity and join token; operator-submitted values for
/// those fields are ignored.
/// </summary>
public sealed record CreateCustomerServerRequestDto(string DisplayName);
