/*
 * Scans JavaScript chunk text for server-reference calls and keeps whitelisted action names that
 * have well-formed hex hashes. It then maps those names onto admin capabilities, so the first
 * method's output is the second one's input.
 */
namespace Alvefen.Overlay.Services.AldaDexAdmin;

using System.Text.RegularExpressions;

public static class AldaDexAdminDiscovery {
    /// <summary>
    /// Group 1 captures a lowercase hex hash of 20 to 64 characters, and group 2 captures the
    /// action name. Whitespace and an optional closing parenthesis before the argument list are
    /// tolerated.
    /// </summary>
    private static readonly Regex ServerReferenceRegex = new(
        "createServerReference\\)?\\(\\s*\"([0-9a-f]{20,64})\"\\s*,\\s*[A-Za-z_$][\\w$.]*\\s*,\\s*void\\s*\\(?\\s*0\\s*\\)?\\s*,\\s*[A-Za-z_$][\\w$.]*\\s*,\\s*\"([A-Za-z0-9_]+)\"\\s*\\)",
        RegexOptions.Compiled);

    public static bool IsPlausibleActionHash(string? hash) =>
        !string.IsNullOrEmpty(hash) && Regex.IsMatch(hash, "^[0-9a-f]{20,64}$");

    /// <summary>Extracts the whitelisted name → action-hash map from one JS chunk.</summary>
    public static IReadOnlyDictionary<string, string> ExtractWhitelistedServerReferences(string chunkText, IReadOnlySet<string> whitelist) {
        var result = new Dictionary<string, string>();
        foreach (Match m in ServerReferenceRegex.Matches(chunkText)) {
            var hash = m.Groups[1].Value;
            var name = m.Groups[2].Value;
            if (whitelist.Contains(name) && IsPlausibleActionHash(hash)) {
                // TryAdd keeps the first hash found for a name, so a duplicate later in the chunk
                // is ignored.
                result.TryAdd(name, hash);
            }
        }
        return result;
    }

    /// <summary>Maps discovered hashes onto the capabilities they enable.</summary>
    public static IReadOnlyDictionary<AdminCapability, string> ToCapabilityHashes(IReadOnlyDictionary<string, string> namesToHashes) {
        var result = new Dictionary<AdminCapability, string>();
        foreach (var (capability, name) in AdminCapabilityNames.ActionNames) {
            // Capabilities whose name was not found are left out of the map.
            if (namesToHashes.TryGetValue(name, out var hash)) result[capability] = hash;
        }
        return result;
    }
}
