/*
 * Two immutable records describe a player's identity, position, rotation, growth and vital stats,
 * with every stat nullable so that it can be absent. They carry the same fields, except that the
 * runtime record adds a receive timestamp.
 */
namespace Alvefen.Contracts;

/// <summary>
/// ReceivedAt is the only non-nullable member, so every runtime record carries the time it was
/// received with its offset.
/// </summary>
public sealed record AlvefenNativeRuntimePlayerDto(
    string? Id,
    string? SteamId,
    string? Name,
    string? Species,
    AlvefenNativePositionDto? Position,
    AlvefenNativeRotationDto? Rotation,
    float? Growth,
    float? Health,
    float? MaxHealth,
    float? Hunger,
    float? MaxHunger,
    float? Thirst,
    float? MaxThirst,
    float? Stamina,
    float? MaxStamina,
    bool? Alive,
    DateTimeOffset ReceivedAt);

/// <summary>
/// Same fields as the runtime record without ReceivedAt, so two snapshots compare equal by value
/// when all of their fields match.
/// </summary>
public sealed record AlvefenNativePlayerSnapshotDto(
    string? Id,
    string? SteamId,
    string? Name,
    string? Species,
    AlvefenNativePositionDto? Position,
    AlvefenNativeRotationDto? Rotation,
    float? Growth,
    float? Health,
    float? MaxHealth,
    float? Hunger,
    float? MaxHunger,
    float? Thirst,
    float? MaxThirst,
    float? Stamina,
    float? MaxStamina,
    bool? Alive);
