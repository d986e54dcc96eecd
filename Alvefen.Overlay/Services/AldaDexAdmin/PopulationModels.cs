/*
 * Immutable records group population and mixpack settings, each with a node id and species list:
 * PopulationPageState nests PopulationBoard, and MixpackPageState nests MixpackConfig, which holds
 * MixpackPair entries.
 */
using System.Collections.Generic;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed record PopulationBoard(bool WebEnabled, bool DiscordEnabled, string ChannelId, int CadenceMin);
public sealed record PopulationPageState(
    string NodeId,
    IReadOnlyList<string> Species,
    PopulationConfig Config,
    PopulationRestoreBlock RestoreBlock,
    PopulationBoard Board,
    IReadOnlyList<DiscordRef> Roles,
    IReadOnlyList<DiscordRef> Channels,
    string PublicUrl);

public sealed record MixpackPair(string A, string B, int Max);
public sealed record MixpackConfig(bool Enabled, bool AllPairs, int MaxGroup, int CooldownSec, int MaxDist, IReadOnlyList<MixpackPair> Pairs);
public sealed record MixpackPageState(string NodeId, IReadOnlyList<string> Species, MixpackConfig Config);
/// <summary>
/// Count is a double, unlike every other numeric field in these records, which are ints.
/// </summary>
public sealed record MixpackSpeciesLimit(string Species, double Count);
