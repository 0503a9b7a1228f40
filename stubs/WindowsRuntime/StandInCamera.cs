// Stand-in for a camera, for builds off Windows: the picture file named by the environment
// variable SCREENVEIL_CAMERA is what the camera sees. The camera is present while that
// variable names an existing file, and each frame reads the file afresh.

using System.Drawing;
using System.Runtime.InteropServices;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;

namespace Windows.Media.Capture;

internal static class StandInCamera
{
    public const string DeviceId = "stand-in-camera";
    public const string SourceId = "stand-in-camera#colour";

    /// <summary>The picture file, read from the environment each time; null when unset.</summary>
    public static string? PicturePath =>
        Environment.GetEnvironmentVariable("SCREENVEIL_CAMERA") is { Length: > 0 } path ? path : null;

    public static bool Present => PicturePath is { } path && File.Exists(path);

    public static DeviceInformation Device() =>
        new(DeviceId, "Stand-in camera (" + Path.GetFileName(PicturePath) + ")");

    /// <summary>The picture as it is in the file now, as Bgra8; null if it can't be read.</summary>
    public static SoftwareBitmap? TakePicture()
    {
        if (PicturePath is not { } path) return null;
        try
        {
            // From a copy of the bytes, so the file is never held open and can be replaced.
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            using var picture = new Bitmap(stream);
            int width = picture.Width, height = picture.Height;
            var pixels = new byte[width * height * 4];
            var data = picture.LockBits(new Rectangle(0, 0, width, height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * width * 4, width * 4);
            }
            finally { picture.UnlockBits(data); }
            return new SoftwareBitmap(BitmapPixelFormat.Bgra8, width, height, pixels);
        }
        catch { return null; }
    }
}
