namespace Alvefen.Overlay.UpdateCore;

/// <summary>The per-user base folders that the overlay, the broker and the updater keep their data under.</summary>
public static class AlvefenDataRoots
{
    /// <summary>%LOCALAPPDATA%: updates, the updater helper, caches.</summary>
    public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>%APPDATA%: settings that roam with the user.</summary>
    public static string RoamingAppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>The user's temp folder.</summary>
    public static string Temp => Path.GetTempPath();
}
