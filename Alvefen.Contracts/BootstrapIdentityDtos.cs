namespace Alvefen.Contracts;

/// <summary>The signed-in user of a bootstrap.</summary>
public sealed record BootstrapUserDto(Guid Id);

/// <summary>The tenant (customer) the active server belongs to.</summary>
public sealed record BootstrapTenantDto(Guid Id);

/// <summary>The active server of a bootstrap.</summary>
public sealed record BootstrapServerDto(
    Guid Id,
    string Name);
