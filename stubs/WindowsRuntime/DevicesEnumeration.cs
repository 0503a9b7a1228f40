// Stand-in for the Windows Runtime's Windows.Devices.Enumeration, for builds off Windows:
// lists the stand-in camera (see StandInCamera) as the only video capture device.

using Windows.Media.Capture;

namespace Windows.Devices.Enumeration;

public enum DeviceClass
{
    VideoCapture
}

public sealed class DeviceInformation
{
    internal DeviceInformation(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; }
    public string Name { get; }

    public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(DeviceClass deviceClass)
    {
        IReadOnlyList<DeviceInformation> found = deviceClass == DeviceClass.VideoCapture && StandInCamera.Present
            ? new[] { StandInCamera.Device() }
            : Array.Empty<DeviceInformation>();
        return Task.FromResult(found);
    }
}
