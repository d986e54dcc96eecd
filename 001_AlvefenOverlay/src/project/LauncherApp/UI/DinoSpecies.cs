namespace Alvefen.Overlay;

// The target dinosaur a species card shows: its name, sex and dino id.
internal sealed record DinoSpecies(string? Name, string Sex, string? DinoId);
