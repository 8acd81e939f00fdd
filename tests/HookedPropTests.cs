using System;
using JALLETIX.Library;
using Xunit;

namespace JALLETIX.Tests;

[Collection("Host")]
public sealed class HookedPropTests
{
    public HookedPropTests(HostFixture host) { }

    [Fact]
    public void BeforeARunNoPropsAreHookedAndNoGenerationIsRequested()
    {
        Assert.Empty(PrireVel.HookedProps);
        Assert.Empty(PrireVel.GetHookedProps("lantern"));
        Assert.Equal(0, PrireVel.RequestPropGeneration("lantern"));
    }

    [Fact]
    public void ListingPropsOfABadHookIsRefused()
    {
        Assert.Throws<ArgumentNullException>(() => PrireVel.GetHookedProps(null));
        Assert.Throws<ArgumentException>(() => PrireVel.GetHookedProps(new string('h', 129)));
    }
}
