/*
 * Defines the three garage actions and the string tags that a garage reply uses to report errors.
 */
using System.Text.Json;

namespace Alvefen.Contracts;

/// <summary>Closed set of garage actions.</summary>
public enum GarageAction
{
    /// <summary>
    /// The explicit values keep each action's number fixed even if members are reordered.
    /// </summary>
    Pack = 0,

    Unpack = 1,

    Swap = 2,
}

/// <summary>Closed set of garage error kinds a garage reply reports.</summary>
public static class GarageErrorKinds
{
    public const string Cooldown = "cooldown";

    public const string Requirement = "requirement";

    public const string Full = "full";

    public const string Unconfirmed = "unconfirmed";

    public const string Rejected = "rejected";

    public const string Pending = "pending";

    /// <summary>
    /// The last six tags come in pairs (park/restore, garage/swap, min/max), unlike the single
    /// error kinds above them.
    /// </summary>
    public const string ActionPark = "park";

    public const string ActionRestore = "restore";

    public const string CooldownGarage = "garage";

    public const string CooldownSwap = "swap";

    public const string AtLeast = "min";

    public const string AtMost = "max";
}
