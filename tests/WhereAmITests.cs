/*
 * Joins the shared host collection and checks that, with no run under way, no segment, segment
 * type or biome id is current.
 */
using JALLETIX.Library;
using Xunit;

namespace JALLETIX.Tests;

[Collection("Host")]
public sealed class WhereAmITests
{
    public WhereAmITests(HostFixture host) { }

    [Fact]
    public void OutsideARunNoSegmentOrBiomeIsCurrent()
    {
        Assert.Null(PrireVel.CurrentSegmentId);
        Assert.Null(PrireVel.CurrentSegmentTypeId);
        Assert.Null(PrireVel.CurrentBiomeId);
    }
}
