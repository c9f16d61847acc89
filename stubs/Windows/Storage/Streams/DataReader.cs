// Stand-in for WinRT Windows.Storage.Streams (IBuffer and DataReader over it), for the GATT
// stand-in's read results. Only the members LogiOn calls.
namespace Windows.Storage.Streams;

public interface IBuffer
{
    uint Length { get; }
}

internal sealed class ArrayBuffer(byte[] bytes) : IBuffer
{
    internal byte[] Bytes { get; } = bytes;
    public uint Length => (uint)Bytes.Length;
}

public sealed class DataReader : IDisposable
{
    private readonly byte[] _bytes;
    private int _position;

    private DataReader(byte[] bytes) => _bytes = bytes;

    public static DataReader FromBuffer(IBuffer buffer) => new(((ArrayBuffer)buffer).Bytes);

    public byte ReadByte() => _bytes[_position++];

    public void Dispose()
    {
    }
}
