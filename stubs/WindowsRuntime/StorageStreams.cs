// Stand-in for the Windows Runtime's Windows.Storage.Streams, for builds off Windows:
// a plain byte buffer with a capacity and a filled length.

namespace Windows.Storage.Streams;

public interface IBuffer
{
    uint Capacity { get; }
    uint Length { get; set; }
}

public sealed class Buffer : IBuffer
{
    private uint _length;

    public Buffer(uint capacity) => Bytes = new byte[capacity];

    /// <summary>All of the buffer's storage; only the first Length bytes hold data.</summary>
    internal byte[] Bytes { get; }

    public uint Capacity => (uint)Bytes.Length;

    public uint Length
    {
        get => _length;
        set => _length = value <= Capacity ? value : throw new ArgumentOutOfRangeException(nameof(value), "The length can't exceed the capacity.");
    }
}
