/*
 * Tests rules that mostly need no running app: turning screenveil: links into commands, choosing
 * blur recipes for system conditions, naming monitors, loading settings with defaults and
 * clamping, and placing the floating button.
 */
namespace ScreenVeil.Tests;

public class RulesTests
{
    /// <summary>
    /// The cases show the link rules: case and surrounding quotes are ignored, slashes, a query and
    /// a fragment are dropped, and an empty or unknown word gives null. The word must also match
    /// whole, since "blurry" is not "blur".
    /// </summary>
    [Theory]
    [InlineData("\"screenveil:BLUR\"", "blur")]
    [InlineData("screenveil:///off/", "show")]
    [InlineData("screenveil:report?from=shortcut#x", "report")]
    [InlineData("screenveil://blur/?from=x", "blur")]
    [InlineData("screenveil:", null)]
    [InlineData("screenveil:blurry", null)]
    [InlineData(null, null)]
    public void LinkWords(string? link, string? command) => Assert.Equal(command, VeilLinks.Command(link));

    /// <summary>
    /// The surrounding quotes are kept in the result, and the first link wins over a later unquoted
    /// one.
    /// </summary>
    [Fact]
    public void FindInTakesTheFirstLinkQuotedOrNot()
        => Assert.Equal("\"screenveil:show\"", VeilLinks.FindIn(["--startup", "\"screenveil:show\"", "screenveil:blur"]));

    [Fact]
    public void RecipeChoiceFallsBackToTheSolidCoverWhenNoBlurApplies()
    {
        // Build 22631 with transparency on and no high contrast, remote session or battery saver
        // is a case where the wanted blur recipe leads a list of six.
        var windows11 = new BlurConditions(22631, TransparencyEffects: true, HighContrast: false, RemoteSession: false, BatterySaver: false);
        var candidates = BlurPlan.Candidates(windows11, new BlurRecipe(BlurMethod.Blur, PaintModel.Surface));
        Assert.Equal(new BlurRecipe(BlurMethod.Blur, PaintModel.Surface), candidates[0]);
        Assert.Equal(6, candidates.Count);
        // Here no blur call is answered, so the window settles on the cover that always applies.
        using var veil = new VeilWindow(new PixelRect(0, 0, 100, 100), candidates, Looks.Tint(Looks.Dark), 255);
        Assert.Equal(BlurRecipe.SolidCover, veil.Recipe);

        // A remote session leaves the solid cover as the only candidate.
        Assert.Equal([BlurRecipe.SolidCover], BlurPlan.Candidates(windows11 with { RemoteSession = true }));
        Assert.True(BlurRecipe.TryParse(BlurRecipe.SolidCover.ToString(), out var solid) && solid.IsSolid);
        // SolidCover's own text parses back into a solid recipe, so ToString and TryParse
        // round-trip, while "7/0" is rejected.
        Assert.False(BlurRecipe.TryParse("7/0", out _));
    }

    [Fact]
    public void MonitorKeysComeFromTheModelAndNumberRepeats()
    {
        // The key is the model field between the first two '#' of the device path. With an empty
        // path, the display name's last part is used instead.
        Assert.Equal("DEL40F3", MonitorKeys.For(@"\\?\DISPLAY#DEL40F3#5&2c0&0&UID4352#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}", @"\\.\DISPLAY1"));
        Assert.Equal("DISPLAY2", MonitorKeys.For("", @"\\.\DISPLAY2"));
        // Repeats are counted without regard to case and numbered from (2) in order of appearance,
        // each keeping its own spelling, so the third one, in lower case, becomes "del40f3 (3)".
        Assert.Equal(["DEL40F3", "DISPLAY2", "DEL40F3 (2)", "del40f3 (3)"], MonitorKeys.Unique(["DEL40F3", "DISPLAY2", "DEL40F3", "del40f3"]));
    }

    [Fact]
    public void ScreensComeFromTheDisplay()
    {
        var screens = Screens.All();
        Assert.Single(screens, s => s.Primary);
        Assert.Equal(screens.Select(s => s.Key).Distinct().Count(), screens.Count);
        // A point far outside every screen must fall back to the primary screen, which must also
        // be listed first.
        Assert.Equal(screens[0], Screens.At(new PixelPoint(-100000, -100000)) is { Primary: true } p ? p : null);
    }

    [Fact]
    public void SettingsLoadGivesDefaultsForAMissingOrBrokenFileAndClampsValues()
    {
        var file = Path.GetTempFileName();
        File.Delete(file);
        Assert.Equal(Strength.Default, VeilSettings.Load(file).Strength);
        File.WriteAllText(file, "{ not json");
        Assert.Equal(Looks.Dark, VeilSettings.Load(file).Look);
        File.WriteAllText(file, """{ "Look": "Light", "Scope": "own", "Strength": 999, "Chosen": null }""");
        var s = VeilSettings.Load(file);
        // "Light" and "own" must load as Dark and Own, and 999 is clamped to Strength.Max.
        Assert.Equal((Looks.Dark, Scopes.Own, Strength.Max), (s.Look, s.Scope, s.Strength));
        Assert.Empty(s.Chosen);
    }

    [Fact]
    public void ButtonPlacementKeepsItsSpotAcrossSizesAndSettlesOnTheNearerEdge()
    {
        var area = new PixelRect(0, 0, 1000, 1000);
        // A 44-pixel button in a 1000-pixel square: the default spot puts its left at 1000 − 44 =
        // 956, against the right edge.
        Assert.Equal(new PixelPoint(956, 593), ButtonPlacement.Place(area, 44, ButtonSpot.Default));
        // A NaN Down keeps the default top of 593, and Side 0.4 puts the button against the left
        // edge.
        Assert.Equal(new PixelPoint(0, 593), ButtonPlacement.Place(area, 44, new ButtonSpot { Side = 0.4, Down = double.NaN }));
        Assert.Equal(new PixelPoint(0, 0), ButtonPlacement.Place(area, 44, new ButtonSpot { Side = 0.4, Down = -3 }));

        // Taking the point as the button's left-top, 470 + 22 = 492 falls left of the middle at
        // 500, so it settles left, and the top clamps to 1000 − 44 = 956, stored as Down 1.0.
        var (leftTop, spot) = ButtonPlacement.Settle(area, 44, new PixelPoint(470, 2000));
        Assert.Equal(new PixelPoint(0, 956), leftTop);
        Assert.Equal((0.0, 1.0), (spot.Side, spot.Down));
        // 480 + 22 = 502 falls right of the middle, so Side becomes 1.
        Assert.Equal(1, ButtonPlacement.Settle(area, 44, new PixelPoint(480, 10)).Spot.Side);
        // An area only 30 high, less than the button's 44, leaves no room to move up or down, and
        // Down comes out as 0.5.
        Assert.Equal(0.5, ButtonPlacement.Settle(new PixelRect(0, 0, 100, 30), 44, new PixelPoint(0, 0)).Spot.Down);

        Assert.Equal(new PixelPoint(0, 956), ButtonPlacement.KeepInside(area, 44, new PixelPoint(-50, 5000)));
        // A drag needs a move larger than the threshold: exactly 3 along one axis is not a drag,
        // but (3, 1) is.
        Assert.False(ButtonPlacement.IsDrag(new PixelPoint(0, 0), new PixelPoint(3, 0), 3));
        Assert.True(ButtonPlacement.IsDrag(new PixelPoint(0, 0), new PixelPoint(3, 1), 3));
        // Halfway in time gives 88 of 100, not 50, so the glide covers most of its distance early.
        Assert.Equal(new PixelPoint(88, 0), ButtonPlacement.Glide(new PixelPoint(0, 0), new PixelPoint(100, 0), 0.5));
    }
}
