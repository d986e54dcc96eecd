/*
 * Carries the outcome of an API call, either a value or an ApiError with a code, a message, an
 * optional retry delay and garage details; Ok means only that Error is null.
 */
namespace Alvefen.Overlay.Services;

public sealed record ApiError(string Code, string Message, int? RetryAfterSeconds = null, Alvefen.Contracts.GarageErrorDetailsDto? Garage = null);

public sealed record ApiResult<T>(T? Value, ApiError? Error)
{
    public bool Ok => Error is null;

    public static ApiResult<T> Success(T value) => new(value, null);
    /// <summary>
    /// Value is default here, so callers should check Ok before reading Value.
    /// </summary>
    public static ApiResult<T> Failure(ApiError error) => new(default, error);
}

public sealed record ApiResult(ApiError? Error)
{
    public bool Ok => Error is null;

    /// <summary>
    /// The cast picks the primary constructor, since a bare null would also match the record's copy
    /// constructor.
    /// </summary>
    public static ApiResult Success() => new((ApiError?)null);
    public static ApiResult Failure(ApiError error) => new(error);
}
