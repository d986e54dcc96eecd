/*
 * Holds one fixed German user message saying that custom skins cannot currently be applied.
 */
namespace Alvefen.Contracts;

/// <summary>Availability of applying custom skins.</summary>
public static class SkinApplyAvailability
{
    public const string UnavailableReason = "Eigene Skins können derzeit nicht angewendet werden: Für die AldaDex-Schnittstelle ist kein funktionierendes Apply-Format bestätigt.";
}
