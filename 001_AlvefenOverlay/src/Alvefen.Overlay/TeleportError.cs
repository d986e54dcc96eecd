namespace Alvefen.Overlay;

/// <summary>The teleport the player has running, as the teleport sidebar row is handed it (MainWindow.BuildTeleportSidebarRow).
/// The row reads nothing from it yet: it only decides with hasActiveTeleport.</summary>
public sealed record ActiveTeleportDto;

/// <summary>Why the running teleport failed, handed to the teleport sidebar row beside <see cref="ActiveTeleportDto"/>.</summary>
public sealed record TeleportError;
