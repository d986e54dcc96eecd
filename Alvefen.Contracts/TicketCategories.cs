namespace Alvefen.Contracts;

/// <summary>
/// Incoming DTO for saving a ticket category.
/// See also the constant classes <see cref="TicketCategoryKeys"/>
/// </summary>
/// <param name="Name">Category Name</param>
/// <param name="Description">Category Description</param>
/// <param name="Emoji">Category emoji</param>
/// <param name="Enabled">Is the category currently enabled?</param>
/// <param name="SortOrder">Order the categories should be sorted by (from 0)</param>
/// <param name="DiscordRoleId">Discord ID for the staff role related to this particular category</param>
/// <param name="DefaultPriority">Priority to set for a ticket once created in this category</param>
public sealed record SaveTicketCategoryDto(
    string Name,
    string Description,
    string Emoji,
    bool Enabled,
    int SortOrder,
    string DiscordRoleId,
    string DefaultPriority);
