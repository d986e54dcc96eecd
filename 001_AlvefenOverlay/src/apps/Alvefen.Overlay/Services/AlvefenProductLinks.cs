using System.IO;
using Microsoft.Extensions.Configuration;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Product links that a deployment sets in appsettings.json beside the program
/// (or as environment variables): <c>Alvefen:SupportUrl</c>. Empty when unset.
/// </summary>
public static class AlvefenProductLinks
{
    private static readonly Lazy<IConfiguration> Configuration = new(() => new ConfigurationBuilder()
        .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
        .AddEnvironmentVariables()
        .Build());

    public static string Support => Configuration.Value["Alvefen:SupportUrl"]?.Trim() ?? "";
}
