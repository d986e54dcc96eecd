namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>A surface of the admin panel; <see cref="AdminAccessMap"/> holds the page rule of each AldaDex area.</summary>
public enum AdminArea
{
    Players,
    Garage,
    Wallet,
    Tickets,
    Weather,
    DayCycle,
    GroupLimits,
    Population,
    Mixpacking,
    MixpackRules,
    Announcements,
    AutoRestart,
    AiWipe,
    ServerControl,
    Purge,
    Diagnostics,
    Logs,
    Killfeed,
    LiveFeed,
    Messages,

    // Areas without an AldaDex page rule; the owner mode opens Management, Harbor, World and Access.
    Management,
    Harbor,
    World,
    Access,
    Maintenance,
}
