using Alvefen.Overlay.Services;
using Xunit;

namespace Alvefen.Tests.Overlay.Preferences;

/// <summary>Points the user's roaming and local data roots (XDG_CONFIG_HOME / XDG_DATA_HOME here) and the runtime log at a fresh temp folder.</summary>
[Collection(OverlayStaticState.Name)]
public sealed class SettingsStoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("alvefen-settings-").FullName;
    private readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _log = OverlayRuntimeLog.FilePath;

    public SettingsStoreTests()
    {
        // GetFolderPath answers "" for a root that does not exist.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_root, "roaming")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_root, "local")).FullName);
        OverlayRuntimeLog.FilePath = Path.Combine(_root, "runtime.log");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        OverlayRuntimeLog.FilePath = _log;
        Directory.Delete(_root, recursive: true);
    }

    private string Roaming(params string[] parts) => Path.Combine([_root, "roaming", .. parts]);

    // Load and Save run Normalize, whose hotkey rules load WindowsBase: they cannot run on this test host.

    [Fact]
    public void FirstStart_CopiesTheLegacySettingsOnceAndNeverOverwrites()
    {
        Assert.False(File.Exists(new SettingsStore().SettingsPath));
        var legacy = Roaming("Meldevio Legacy Overlay", "overlay-settings-native.json");
        Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
        File.WriteAllText(legacy, """{"OverlayTheme":"Meldevio Neon","SessionToken":"s-1"}""");

        var store = new SettingsStore();
        File.WriteAllText(legacy, """{"PanelOpacity":0.8}""");
        new SettingsStore();

        Assert.Equal(Roaming("Alvefen", "Overlay", "overlay-settings-native.json"), store.SettingsPath);
        Assert.Equal("""{"OverlayTheme":"Meldevio Neon","SessionToken":"s-1"}""", File.ReadAllText(store.SettingsPath));

        File.WriteAllText(store.SessionPath, "\"s-1\"");
        store.ClearSession();
        Assert.False(File.Exists(store.SessionPath));
    }

    [Fact]
    public void FirstStart_TheBetaImportsTheStableSettings()
    {
        Assert.Equal(Path.Combine("R", "Alvefen", "Overlay", "overlay-settings-native.json"), SettingsStore.InitialSettingsSource("DevBeta", "R"));
        Assert.Equal(Path.Combine("R", "Meldevio Legacy Overlay", "overlay-settings-native.json"), SettingsStore.InitialSettingsSource("Stable", "R"));
        Assert.Contains("SessionToken", SettingsStore.BetaImportDroppedKeys);
    }

    // DpapiSessionStore.Load/Save need System.Security.Cryptography.ProtectedData, which this test host lacks.
}
