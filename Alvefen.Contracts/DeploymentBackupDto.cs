namespace Alvefen.Contracts;

/// <summary>
/// One pre-deploy backup for a host's managed service. Version can be null when it is not known.
/// </summary>
public sealed record DeploymentBackupDto(
    string         BackupId,
    DateTimeOffset CreatedAt,
    string?        Version);
