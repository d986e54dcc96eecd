namespace Alvefen.Overlay.Services;

/// <summary>Keeps the overlay's session token between runs; <see cref="CurrentToken"/> is null once it has expired.</summary>
public interface ISessionStore
{
    string? CurrentToken { get; }
    void Load();
    void Save(string token, DateTimeOffset expiresAt);
    void Clear();
}
