namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>The result of writing an extras price tier: written, not written, refused because the config changed
/// meanwhile, or unknown (the write was sent but its effect could not be read back).</summary>
public enum ExtrasTierWriteOutcome
{
    Written,
    NotWritten,
    ConfigChanged,
    Unknown,
}
