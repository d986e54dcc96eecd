/*
 * Records for favourite entries, a dated catalogue of them, a character's favourites view and a
 * request that applies a list of entries.
 */
namespace Alvefen.Contracts;

/// <summary>
/// The map fields are nullable, so an entry may have no location; SortOrder carries its position.
/// </summary>
public record FavouriteEntryDto(
    Guid EntryId,
    string FavouriteType,
    string Name,
    string? SubName,
    int Level,
    int? MapNumber,
    int? MapX,
    int? MapY,
    bool IsAlreadyAdded,
    int SortOrder);

public record FavouritesCatalogDto(
    DateTimeOffset SnapshotAt,
    string Source,
    IReadOnlyList<FavouriteEntryDto> Entries);

public record SelfCharacterFavouritesViewDto(
    string CharacterName,
    string CharacterClass,
    int Level,
    string State,
    string Source,
    DateTimeOffset SnapshotAt,
    IReadOnlyList<FavouriteEntryDto> Entries);

public record ApplySelfCharacterFavouritesRequest(
    IReadOnlyList<FavouriteEntryDto> Entries);
