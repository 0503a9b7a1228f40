using NAudio.CoreAudioApi;

namespace ScreenVeil;

/// <summary>Mutes the default speakers through the Core Audio API, and unmutes the device it muted.</summary>
internal sealed class SpeakerMute : ISoundMute
{
    public string? MuteIfOn()
    {
        using var devices = new MMDeviceEnumerator();
        using var device = devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        if (device.AudioEndpointVolume.Mute) return null;
        device.AudioEndpointVolume.Mute = true;
        return device.ID;
    }

    public void Unmute(string? device)
    {
        if (device is null or "") return;
        using var devices = new MMDeviceEnumerator();
        using var muted = devices.GetDevice(device);
        muted.AudioEndpointVolume.Mute = false;
    }
}
