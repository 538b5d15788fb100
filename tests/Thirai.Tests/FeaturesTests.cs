/*
 * Checks that Simple mode turns search, details and favourites off while Easy turns them on, and
 * that each mode clamps its own zoom setting.
 */
using Thirai.Models;
using Thirai.Services;
using Xunit;

namespace Thirai.Tests;

public class FeaturesTests
{
    [Fact]
    public void SimpleModeSwitchesSearchDetailsAndFavouritesOff()
    {
        TestSetup.FreshSettings();
        App.Settings.Mode = ViewerMode.Simple;
        Assert.False(Features.Search || Features.Details || Features.Favourites);

        App.Settings.Mode = ViewerMode.Easy;
        Assert.True(Features.Search && Features.Details && Features.Favourites);
    }

    [Fact]
    public void ZoomIsClampedPerMode()
    {
        TestSetup.FreshSettings();
        App.Settings.EasyZoomPercent = App.Settings.SimpleZoomPercent = 200;
        App.Settings.FullZoomPercent = 10;

        App.Settings.Mode = ViewerMode.Easy;
        // Each mode reads its own zoom percentage: 200% is capped at 1.3 in Easy and 1.4 in
        // Simple, and 10% is raised to 0.5 in Full.
        Assert.Equal(1.3, Features.Scale);
        App.Settings.Mode = ViewerMode.Simple;
        Assert.Equal(1.4, Features.Scale);
        App.Settings.Mode = ViewerMode.Full;
        Assert.Equal(0.5, Features.Scale);
    }
}
