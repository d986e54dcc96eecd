/*
 * Immutable request carrying five boolean flags for a settings update.
 */
namespace Alvefen.Contracts;

public sealed record UpdateWydalanieServerSettingsRequest(
    bool Enabled,
    bool ShowPoop,
    bool ShowStop,
    bool ShowStatus,
    bool ShowErrors);
