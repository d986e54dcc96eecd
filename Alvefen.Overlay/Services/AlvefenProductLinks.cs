namespace Alvefen.Overlay.Services;

/// <summary>
/// Product links that a deployment sets in the overlay's configuration (appsettings.json or environment),
/// read by App.OnStartup: <c>Alvefen:SupportUrl</c>. Empty when unset.
/// </summary>
public static class AlvefenProductLinks
{
    public static string Support { get; internal set; } = "";
}
