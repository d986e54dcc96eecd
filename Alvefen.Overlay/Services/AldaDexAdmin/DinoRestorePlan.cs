namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// The Restore command a payload's reading implies. Every field below is ready
/// to assign verbatim into the matching command request and settings property.
/// </summary>
/// <param name="Species">Required; the species token from the reading, carried verbatim.</param>
/// <param name="GrowthPercent">Required; the growth percentage from the reading.</param>
/// <param name="Gender">The reading's gender verbatim ("Male"/"Female").</param>
/// <param name="Groups">The mutation groups from the reading.</param>
/// <param name="ElderType">The elder type for the command ("NPC" or "Player").</param>
public sealed record DinoRestorePlan(
    string Species,
    double GrowthPercent,
    string Gender,
    MutationGroups Groups,
    string ElderType);
