using System.Text.Json.Serialization;

namespace Alvefen.Contracts;

/// <summary>
/// Empty body of a deployment request. <see cref="JsonUnmappedMemberHandling.Disallow"/> rejects any
/// field sent in the body rather than silently ignoring it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DeployRequestDto;
