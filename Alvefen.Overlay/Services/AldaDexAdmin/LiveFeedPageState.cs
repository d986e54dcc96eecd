/*
 * Immutable state for the live feed page, holding only an enabled flag.
 */
namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed record LiveFeedPageState(bool Enabled);
