using Alvefen.Contracts;
using Xunit;

namespace Alvefen.Tests.Contracts;

public class FeatureCatalogTests
{
    [Fact]
    public void Find_returns_the_definition_and_labels_fall_back_to_the_key()
    {
        Assert.Equal("Garage", FeatureCatalog.Find("garage")!.DisplayName);
        Assert.Equal(FeatureCategory.Overlay, FeatureCatalog.Find("garage")!.Category);
        Assert.Null(FeatureCatalog.Find(null));
        Assert.Null(FeatureCatalog.Find("GARAGE"));
        Assert.Equal("Extras: Wachstum", FeatureCatalog.Label("extras.growth"));
        Assert.Equal("unknown.key", FeatureCatalog.Label("unknown.key"));
    }

    [Fact]
    public void Catalog_is_consistent_every_requirement_is_a_known_feature_and_retired_keys_are_gone()
    {
        Assert.All(FeatureCatalog.Features, f => Assert.All(f.Requires, r => Assert.True(FeatureCatalog.IsKnown(r), $"{f.Key} requires {r}")));
        Assert.All(FeatureCatalog.Retired, r => Assert.False(FeatureCatalog.IsKnown(r)));
        Assert.False(FeatureCatalog.IsKnown(null));
        Assert.All(FeatureCatalog.Limits, l => Assert.True(l.RequiresFeature is null || FeatureCatalog.IsKnown(l.RequiresFeature)));
    }

    [Fact]
    public void FindLimit_finds_limits_by_exact_key()
    {
        Assert.Equal("discord.embeds", FeatureCatalog.FindLimit("discord.embeds.max")!.RequiresFeature);
        Assert.Null(FeatureCatalog.FindLimit("servers"));
        Assert.Null(FeatureCatalog.FindLimit(null));
    }

    [Fact]
    public void BrokenDependencies_lists_enabled_features_with_their_missing_requirements()
    {
        Assert.Empty(FeatureCatalog.BrokenDependencies(["dashboard", "extras", "extras.growth"]));

        var broken = FeatureCatalog.BrokenDependencies(["extras.growth", "dashboard", "garage", "unknown"]);
        var (key, missing) = Assert.Single(broken);
        Assert.Equal("extras.growth", key);
        Assert.Equal(["extras"], missing);

        Assert.Equal(
            "Extras: Kadaver-Drop benötigt Overlay Core, Extras-Shop. Branding Logo benötigt Branding Basis.",
            FeatureCatalog.DescribeBroken(FeatureCatalog.BrokenDependencies(["extras.carcass", "branding.logo"])));
    }

    [Fact]
    public void Dependents_lists_the_features_that_require_a_key()
    {
        Assert.Equal(["extras.growth", "extras.carcass"], FeatureCatalog.Dependents("extras"));
        Assert.Equal(["branding.logo", "branding.full"], FeatureCatalog.Dependents("branding.basic"));
        Assert.Empty(FeatureCatalog.Dependents("garage"));
    }

    [Theory]
    [InlineData(FeatureCategory.Overlay, "Overlay")]
    [InlineData(FeatureCategory.Discord, "Discord")]
    [InlineData(FeatureCategory.Branding, "Branding")]
    [InlineData((FeatureCategory)42, "42")]
    public void CategoryLabel_names_each_category(FeatureCategory category, string label) =>
        Assert.Equal(label, FeatureCatalog.CategoryLabel(category));
}
