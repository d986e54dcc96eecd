/*
 * Request payload reporting whether a dino restore succeeded, with an optional failure reason and
 * outcome text.
 */
namespace Alvefen.Contracts;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

public sealed record CompleteDinoRestoreRequestDto(
    bool Success,
    string? FailureReason = null,
    string? Outcome = null);
