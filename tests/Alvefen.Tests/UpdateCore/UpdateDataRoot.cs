using Alvefen.Overlay.UpdateCore;
using Xunit;

namespace Alvefen.Tests.UpdateCore;

/// <summary>UpdatePaths.DataRoot is static: every test class that redirects it joins this collection (run one at a time).</summary>
[CollectionDefinition(Name)]
public sealed class UpdateDataRootCollection
{
    public const string Name = "UpdatePaths.DataRoot";
}

/// <summary>A fresh temporary data root per test, set as UpdatePaths.DataRoot.</summary>
public abstract class UpdateDataRoot : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("alvefen-update-").FullName;

    protected UpdateDataRoot() => UpdatePaths.DataRoot = Root;

    public void Dispose() => Directory.Delete(Root, recursive: true);

    protected static string Sha256(byte[] bytes) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
}
