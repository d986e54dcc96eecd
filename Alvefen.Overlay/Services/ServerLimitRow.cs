namespace Alvefen.Overlay.Services;

/// <summary>
/// One creature-species row for the Server Limits view: a plain record
/// with presentation-ready fields.
/// </summary>
/// <param name="Species">Species display name.</param>
/// <param name="PopulationText">Population text of the row.</param>
/// <param name="Band">Colour band the population is read against.</param>
/// <param name="StatusLabel">Status label for the row.</param>
/// <param name="IsOwn">True for the player's own character rows.</param>
/// <param name="Segments">Segment count of the row, 0 by default.</param>
/// <param name="GroupText">Row's group label, null when there is none.</param>
public sealed record ServerLimitRow(string Species, string PopulationText, PopulationBand Band, string StatusLabel, bool IsOwn, int Segments = 0, string? GroupText = null);
