/*
 * Tests muting and pausing around blurs through the stub files: SCREENVEIL_SPEAKERS holds the
 * speaker state, and SCREENVEIL_MEDIA holds one player per line. xUnit builds a new instance for
 * each test, so each test gets fresh files, and Dispose clears both variables.
 */
namespace ScreenVeil.Tests;

public class SoundTests : IDisposable
{
    private readonly string _speakers = Path.GetTempFileName(), _media = Path.GetTempFileName();

    public SoundTests()
    {
        File.WriteAllText(_speakers, "on");
        // Three players: only the Playing one should be paused by a blur and played again on show.
        File.WriteAllText(_media, "Playing\nPaused\nStopped\n");
        Environment.SetEnvironmentVariable("SCREENVEIL_SPEAKERS", _speakers);
        Environment.SetEnvironmentVariable("SCREENVEIL_MEDIA", _media);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SCREENVEIL_SPEAKERS", null);
        Environment.SetEnvironmentVariable("SCREENVEIL_MEDIA", null);
    }

    [Fact]
    public void ABlurQuietsTheSoundAndAShowGivesItBackButACameraBlurLeavesItAlone()
    {
        var app = TestApp.Start();
        try
        {
            app.Blur("button");
            app.Sound.WhenIdle().Wait();
            Assert.Equal("muted", File.ReadAllText(_speakers));
            Assert.Equal(["Paused", "Paused", "Stopped"], File.ReadAllLines(_media));
            // The setting may be saved after the sound work is idle, so messages are pumped until
            // MutedDevice is recorded.
            Assert.True(TestApp.PumpUntil(() => app.Settings.MutedDevice != null));

            app.Show();
            app.Sound.WhenIdle().Wait();
            Assert.Equal("on", File.ReadAllText(_speakers));
            Assert.Equal(["Playing", "Paused", "Stopped"], File.ReadAllLines(_media));

            app.Blur("camera");
            app.Sound.WhenIdle().Wait();
            Assert.Equal("on", File.ReadAllText(_speakers));
        }
        finally { app.Quit(); }
    }

    [Fact]
    public async Task SpeakersAlreadyMutedAreLeftAndSessionsMapToPlayerStates()
    {
        File.WriteAllText(_speakers, "muted");
        // With the speakers already muted, MuteIfOn changes nothing and gives null.
        Assert.Null(new SpeakerMute().MuteIfOn());
        var players = await new MediaSessions().ListAsync();
        // The third line, "Stopped", maps to PlayerState.Other.
        Assert.Equal([PlayerState.Playing, PlayerState.Paused, PlayerState.Other], players.Select(p => p.State));
        Assert.True(await players[1].PlayAsync());
        Assert.Equal(PlayerState.Playing, players[1].State);
    }
}
