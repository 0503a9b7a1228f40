/*
 * Feeds WatchJudge one frame at a time: the face boxes, a second number (128 when faces are
 * present, 0 for a covered camera), a time in milliseconds, and whether the screens are already
 * blurred. Each Frame call returns None, Blur, Show or Toggle. The judge keeps state between
 * calls, such as runs of frames, its own blur and covering time, so the order and timing of calls
 * in each test matter.
 */
namespace ScreenVeil.Tests;

public class WatchJudgeTests
{
    /// <summary>
    /// The User box is 0.4 wide, wider than any Other used here, so it stays the largest face.
    /// </summary>
    private static readonly FaceBox User = new(0.3, 0.2, 0.4, 0.5);
    private static readonly FaceBox[] Alone = [User];

    private static FaceBox Other(double width) => new(0.05, 0.1, width, width);

    /// <summary>
    /// Each row gives a sensitivity, the frames needed in a row, and the narrowest width that
    /// counts.
    /// </summary>
    [Theory]
    [InlineData(Sensitivity.Maximum, 1, 0.05)]
    [InlineData(Sensitivity.Balanced, 2, 0.09)]
    [InlineData(Sensitivity.Strict, 3, 0.14)]
    public void BlursOnceAnotherFaceWideEnoughIsSeenInEnoughFramesInARow(string sensitivity, int frames, double smallest)
    {
        var judge = new WatchJudge { Sensitivity = sensitivity };
        // A face just too narrow never counts, however long it stays.
        for (var i = 0; i < 5; i++)
            Assert.Equal(WatchDecision.None, judge.Frame([User, Other(smallest - 0.01)], 128, i * 160, false));
        Assert.Equal(0, judge.OthersNow);

        // A gap in the run starts the count again.
        for (var i = 1; i < frames; i++) judge.Frame([User, Other(smallest)], 128, 1000 + i * 160, false);
        judge.Frame(Alone, 128, 2000, false);
        for (var i = 1; i < frames; i++)
            Assert.Equal(WatchDecision.None, judge.Frame([User, Other(smallest)], 128, 2000 + i * 160, false));
        Assert.Equal(WatchDecision.Blur, judge.Frame([User, Other(smallest)], 128, 3000, false));
        Assert.Equal(1, judge.OthersNow);
    }

    [Fact]
    public void TheLargestFaceIsTheUsersAndScreensAlreadyBlurredAreLeftAlone()
    {
        var judge = new WatchJudge();
        // Alone, the 0.2 face is the largest and is taken as the user, so nothing happens.
        Assert.Equal(WatchDecision.None, judge.Frame([Other(0.2)], 128, 0, false));
        // Already blurred screens give None even with another face present.
        Assert.Equal(WatchDecision.None, judge.Frame([User, Other(0.2)], 128, 160, true));
    }

    [Fact]
    public void ShowsAgainOnlyWhenOnAfterItsOwnBlurAndTheOthersHaveGone()
    {
        var judge = new WatchJudge { ShowAgain = true };
        // The default judge blurs on the first frame showing a 0.2-wide other.
        Assert.Equal(WatchDecision.Blur, judge.Frame([User, Other(0.2)], 128, 0, false));
        // Show comes only once GoneMs has passed since the last frame with the other; one
        // millisecond short gives None.
        Assert.Equal(WatchDecision.None, judge.Frame(Alone, 128, WatchJudge.GoneMs - 1, true));
        Assert.Equal(WatchDecision.Show, judge.Frame(Alone, 128, WatchJudge.GoneMs, true));

        judge.ShowAgain = false;
        judge.Frame([User, Other(0.2)], 128, 10000, false);
        // With ShowAgain off, the judge's own blur stays even 10 seconds after the other has gone.
        Assert.Equal(WatchDecision.None, judge.Frame(Alone, 128, 20000, true));

        // Once the screens were shown by something else, a later blur is not the judge's to lift.
        judge.ShowAgain = true;
        judge.ScreensShownElsewhere();
        Assert.Equal(WatchDecision.Blur, judge.Frame([User, Other(0.2)], 128, 30000, false));
        judge.ScreensShownElsewhere();
        Assert.Equal(WatchDecision.None, judge.Frame(Alone, 128, 40000, true));
    }

    [Fact]
    public void CoveringTheCameraTogglesOncePerCoveringWhenTheGestureIsOn()
    {
        var judge = new WatchJudge();
        // With the gesture off, a covered camera never toggles, even after CoveredMs.
        Assert.Equal(WatchDecision.None, judge.Frame([], 0, 0, false));
        Assert.Equal(WatchDecision.None, judge.Frame([], 0, WatchJudge.CoveredMs, false));

        judge.CoverGesture = true;
        judge.Frame(Alone, 128, 1000, false);
        Assert.Equal(WatchDecision.None, judge.Frame([], 0, 2000, false));
        Assert.Equal(WatchDecision.None, judge.Frame([], 0, 2000 + WatchJudge.CoveredMs - 1, false));
        Assert.Equal(WatchDecision.Toggle, judge.Frame([], 0, 2000 + WatchJudge.CoveredMs, false));
        // The camera is still covered from the same covering, so it does not toggle again.
        Assert.Equal(WatchDecision.None, judge.Frame([], 0, 5000, true));
        judge.Frame(Alone, 128, 6000, true);
        judge.Frame([], 0, 7000, true);
        // A new covering started at 7000 toggles at 8000, which relies on CoveredMs being at most
        // 1000.
        Assert.Equal(WatchDecision.Toggle, judge.Frame([], 0, 8000, true));
    }
}
