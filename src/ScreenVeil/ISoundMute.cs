namespace ScreenVeil;

/// <summary>Mutes the default render device and puts it back.</summary>
public interface ISoundMute
{
    /// <summary>Mutes the device unless it was already muted; the identifier to pass to <see cref="Unmute"/>, or <c>null</c>.</summary>
    string? MuteIfOn();

    /// <summary>Unmutes the device that <see cref="MuteIfOn"/> muted.</summary>
    void Unmute(string? device);
}
