using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>
/// Response DTO for the Ticket Template.
/// See also the constant classes <see cref="TicketCategoryKeys"/>
/// </summary>
/// <param name="Added">Added categories</param>
/// <param name="Skipped">Skipped categories</param>
public sealed record TicketTemplatesResultDto(
    IReadOnlyList<TicketCategoryDto> Added,
    IReadOnlyList<TicketTemplateSkipDto> Skipped);

/// <summary>
/// Template Skip reason DTO.
/// See also the constant classes <see cref="TicketCategoryKeys"/>
/// </summary>
/// <param name="Key">Key of the category that is skipped</param>
/// <param name="Name">Name of the category that was skipped</param>
/// <param name="Code">Can be used to reflect the reason why the template was skipped</param>
/// <param name="Message">Can be used to add a hard-coded message to the API response</param>
public sealed record TicketTemplateSkipDto(string Key, string Name, string Code, string Message);
