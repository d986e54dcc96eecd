namespace Alvefen.Contracts;

/// <summary>Where a server access ban is released.</summary>
public static class AlvefenServerAccessBanLifecycleClassifier
{
    public const string SourceBackpanel = "backpanel";
}
