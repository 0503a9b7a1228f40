// Stand-in for the Windows Runtime's Windows.Graphics.Imaging, for builds off Windows:
// a software bitmap held as tightly packed bytes (Bgra8 from the camera, Gray8 after Convert).

using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

/// <summary>
/// Holds software bitmaps as tightly packed byte arrays. Unlike the Windows Runtime, Convert here
/// only copies to the same format or turns Bgra8 into Gray8, and it throws NotSupportedException
/// for any other target.
/// </summary>
public enum BitmapPixelFormat
{
    Gray8,
    Bgra8
}

public enum BitmapBufferAccessMode
{
    Read
}

public struct BitmapSize
{
    public uint Width;
    public uint Height;
}

public struct BitmapBounds
{
    public uint X;
    public uint Y;
    public uint Width;
    public uint Height;
}

public struct BitmapPlaneDescription
{
    public int StartIndex;
    public int Width;
    public int Height;
    public int Stride;
}

public sealed class BitmapBuffer : IDisposable
{
    private readonly BitmapPlaneDescription _plane;

    internal BitmapBuffer(BitmapPlaneDescription plane) => _plane = plane;

    public BitmapPlaneDescription GetPlaneDescription(int index) =>
        index == 0 ? _plane : throw new ArgumentOutOfRangeException(nameof(index), "There is only plane 0.");

    public void Dispose() { }
}

public sealed class SoftwareBitmap : IDisposable
{
    private byte[]? _pixels;

    internal SoftwareBitmap(BitmapPixelFormat format, int width, int height, byte[] pixels)
    {
        BitmapPixelFormat = format;
        PixelWidth = width;
        PixelHeight = height;
        _pixels = pixels;
    }

    internal BitmapPixelFormat BitmapPixelFormat { get; }
    public int PixelWidth { get; }
    public int PixelHeight { get; }

    /// <summary>The rows, each Stride bytes, with no padding.</summary>
    internal byte[] Pixels => _pixels ?? throw new ObjectDisposedException(nameof(SoftwareBitmap));
    internal int Stride => PixelWidth * (BitmapPixelFormat == BitmapPixelFormat.Gray8 ? 1 : 4);

    /// <summary>Only to Gray8 (luma of each pixel) or to the bitmap's own format (a copy).</summary>
    public static SoftwareBitmap Convert(SoftwareBitmap source, BitmapPixelFormat format)
    {
        var from = source.Pixels;
        if (format == source.BitmapPixelFormat)
            return new SoftwareBitmap(format, source.PixelWidth, source.PixelHeight, (byte[])from.Clone());
        if (format != BitmapPixelFormat.Gray8)
            throw new NotSupportedException("The stand-in converts only to Gray8.");

        var gray = new byte[source.PixelWidth * source.PixelHeight];
        for (int i = 0; i < gray.Length; i++)
        {
            int b = from[i * 4], g = from[i * 4 + 1], r = from[i * 4 + 2];
            gray[i] = (byte)((299 * r + 587 * g + 114 * b + 500) / 1000);
        }
        return new SoftwareBitmap(BitmapPixelFormat.Gray8, source.PixelWidth, source.PixelHeight, gray);
    }

    /// <summary>
    /// The access mode is ignored in this stub and nothing is locked, so disposing the returned
    /// buffer does nothing.
    /// </summary>
    public BitmapBuffer LockBuffer(BitmapBufferAccessMode mode)
    {
        _ = Pixels;
        return new BitmapBuffer(new BitmapPlaneDescription { StartIndex = 0, Width = PixelWidth, Height = PixelHeight, Stride = Stride });
    }

    /// <summary>
    /// Only the stub's own Buffer class is accepted, unlike the Windows Runtime, which takes any
    /// IBuffer.
    /// </summary>
    public void CopyToBuffer(IBuffer buffer)
    {
        var pixels = Pixels;
        if (buffer is not global::Windows.Storage.Streams.Buffer target)
            throw new ArgumentException("Only Windows.Storage.Streams.Buffer is supported.", nameof(buffer));
        if (target.Capacity < pixels.Length)
            throw new ArgumentException("The buffer is too small for the bitmap.", nameof(buffer));
        Array.Copy(pixels, target.Bytes, pixels.Length);
        target.Length = (uint)pixels.Length;
    }

    public void Dispose() => _pixels = null;
}
