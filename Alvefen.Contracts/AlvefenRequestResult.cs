/*
 * Reports a request's success, message, account name and optional request time.
 */
namespace Alvefen.Contracts;

public record AlvefenRequestResult(
    bool Success,
    string Message,
    string AccountName,
    DateTimeOffset? RequestedAt);
