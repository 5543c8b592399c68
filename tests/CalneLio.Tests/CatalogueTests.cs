/*
 * Tests the static catalogues: look lookup falling back to Custom, snapping a strength to the
 * nearest lens preset, and raw-name round trips that use the fallback for unknown names.
 */
using Xunit;

namespace CalneLio.Tests;

public class CatalogueTests
{
    [Fact]
    public void LookFallsBackToCustom()
    {
        Assert.Same(TaldaDexLook.Custom, TaldaDexLook.Look(LookPresetId.Custom));
        // An undefined enum value also returns the very same Custom instance.
        Assert.Same(TaldaDexLook.Custom, TaldaDexLook.Look((LookPresetId)42));
        Assert.Equal("Natural", TaldaDexLook.Look(LookPresetId.Natural).Label);
    }

    [Fact]
    public void NearestLensSnapsToTheClosestAndKeepsTheEarlierOnATie()
    {
        Assert.Equal(PortraitLensPresetId.Balanced, TaldaDexPortraitLens.Nearest(0.45f).Id);
        // The test treats 0.425 as a tie between two presets, and the earlier one, Subtle, wins.
        Assert.Equal(PortraitLensPresetId.Subtle, TaldaDexPortraitLens.Nearest(0.425f).Id);
        Assert.Equal(PortraitLensPresetId.None, TaldaDexPortraitLens.Nearest(0.1f).Id);
        Assert.Equal(PortraitLensPresetId.Strong, TaldaDexPortraitLens.Nearest(0.9f).Id);
    }

    [Fact]
    public void RawNamesParseBackAndUnknownNamesTakeTheFallback()
    {
        foreach (var id in Enum.GetValues<LookPresetId>())
            Assert.Equal(id, LookPresetIdExtensions.ParsePreset(id.Raw(), LookPresetId.Polished));
        foreach (var id in Enum.GetValues<QualityPresetId>())
            Assert.Equal(id, QualityPresetIdExtensions.ParseQuality(id.Raw(), QualityPresetId.Crisp));
        foreach (var id in Enum.GetValues<ToneId>())
            Assert.Equal(id, ToneIdExtensions.ParseTone(id.Raw(), ToneId.Soft));
        foreach (var status in Enum.GetValues<SubscriptionStatus>())
            Assert.Equal(status, status.Raw().ParseStatus());

        // Parsing is case-sensitive: the capitalised name is not a raw name, so the fallback is
        // returned.
        Assert.Equal(LookPresetId.Polished, LookPresetIdExtensions.ParsePreset("Studio", LookPresetId.Polished));
        Assert.Equal(QualityPresetId.Crisp, QualityPresetIdExtensions.ParseQuality("max", QualityPresetId.Crisp));
        Assert.Equal(ToneId.Soft, ToneIdExtensions.ParseTone("fresh", ToneId.Soft));
        // Status parsing takes no fallback argument, so an unknown name gives Unknown.
        Assert.Equal(SubscriptionStatus.Unknown, "Active".ParseStatus());
    }
}
