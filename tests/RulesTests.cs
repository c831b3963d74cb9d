using JusticeSuit;
using Xunit;

public class RulesTests
{
    [Fact]
    public void LodTierHasHysteresis()
    {
        Assert.Equal(0, GarneNexLod.SelectTier(13f * 13f, 0, 12f, 25f));
        Assert.Equal(1, GarneNexLod.SelectTier(13f * 13f, 1, 12f, 25f));
    }
}
