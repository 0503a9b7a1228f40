// Stand-in for System.Runtime.InteropServices.WindowsRuntime's buffer extensions, for builds
// off Windows: ToArray on the stand-in Windows.Storage.Streams buffer.

using Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime;

public static class WindowsRuntimeBufferExtensions
{
    /// <summary>The buffer's filled bytes, that is its first Length bytes.</summary>
    public static byte[] ToArray(this IBuffer source)
    {
        if (source is not global::Windows.Storage.Streams.Buffer buffer)
            throw new ArgumentException("Only Windows.Storage.Streams.Buffer is supported.", nameof(source));
        var bytes = new byte[buffer.Length];
        Array.Copy(buffer.Bytes, bytes, bytes.Length);
        return bytes;
    }
}
