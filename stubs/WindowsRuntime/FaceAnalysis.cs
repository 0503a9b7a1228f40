// Stand-in for the Windows Runtime's Windows.Media.FaceAnalysis, for builds off Windows:
// each 4-connected region of pure white (255) pixels in a Gray8 frame counts as a face.

using Windows.Graphics.Imaging;

namespace Windows.Media.FaceAnalysis;

public sealed class DetectedFace
{
    internal DetectedFace(BitmapBounds faceBox) => FaceBox = faceBox;

    public BitmapBounds FaceBox { get; }
}

public sealed class FaceDetector
{
    private FaceDetector() { }

    public static bool IsSupported => true;

    /// <summary>Kept for the callers; the stand-in finds white regions of any size.</summary>
    public BitmapSize MinDetectableFaceSize { get; set; } = new() { Width = 40, Height = 40 };

    public static Task<FaceDetector> CreateAsync() => Task.FromResult(new FaceDetector());

    /// <summary>The bounding box of each white region, in the order their top-left-most pixel is met.</summary>
    public Task<IList<DetectedFace>> DetectFacesAsync(SoftwareBitmap image)
    {
        if (image.BitmapPixelFormat != BitmapPixelFormat.Gray8)
            throw new ArgumentException("The face detector takes only Gray8 bitmaps.", nameof(image));

        int width = image.PixelWidth, height = image.PixelHeight, stride = image.Stride;
        var pixels = image.Pixels;
        var seen = new bool[width * height];
        var pending = new Stack<int>();
        IList<DetectedFace> faces = new List<DetectedFace>();

        for (int start = 0; start < seen.Length; start++)
        {
            if (seen[start] || !White(start)) continue;
            int left = width, top = height, right = -1, bottom = -1;
            seen[start] = true;
            pending.Push(start);
            while (pending.Count > 0)
            {
                int at = pending.Pop(), x = at % width, y = at / width;
                left = Math.Min(left, x);
                right = Math.Max(right, x);
                top = Math.Min(top, y);
                bottom = Math.Max(bottom, y);
                if (x > 0) Visit(at - 1);
                if (x < width - 1) Visit(at + 1);
                if (y > 0) Visit(at - width);
                if (y < height - 1) Visit(at + width);
            }
            faces.Add(new DetectedFace(new BitmapBounds
            {
                X = (uint)left,
                Y = (uint)top,
                Width = (uint)(right - left + 1),
                Height = (uint)(bottom - top + 1)
            }));
        }
        return Task.FromResult(faces);

        bool White(int index) => pixels[index / width * stride + index % width] == 255;

        void Visit(int index)
        {
            if (seen[index] || !White(index)) return;
            seen[index] = true;
            pending.Push(index);
        }
    }
}
