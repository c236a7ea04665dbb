namespace GShared.Networking;

/// <summary>
/// Reads fields back in the order and format <see cref="PacketWriter"/> wrote them: BinaryReader's
/// little-endian layout, UTF-8 strings and byte arrays behind a 7-bit-encoded length. A read past
/// the end, or a length prefix longer than what remains, throws <see cref="InvalidDataException"/>.
/// </summary>
public sealed class PacketReader : IDisposable
{
    private readonly MemoryStream _stream;
    private readonly BinaryReader _reader;

    public PacketReader(byte[] data, int offset, int count)
    {
        _stream = new MemoryStream(data, offset, count, writable: false);
        _reader = new BinaryReader(_stream, System.Text.Encoding.UTF8);
    }

    /// <summary>Bytes left between the read position and the end of the slice.</summary>
    public int Remaining => (int)(_stream.Length - _stream.Position);

    public byte ReadByte() => Read(static r => r.ReadByte());
    public bool ReadBool() => Read(static r => r.ReadBoolean());
    public short ReadInt16() => Read(static r => r.ReadInt16());
    public ushort ReadUInt16() => Read(static r => r.ReadUInt16());
    public uint ReadUInt32() => Read(static r => r.ReadUInt32());
    public long ReadInt64() => Read(static r => r.ReadInt64());
    public ulong ReadUInt64() => Read(static r => r.ReadUInt64());
    public float ReadSingle() => Read(static r => r.ReadSingle());
    public string ReadString() => Read(static r => r.ReadString());
    public int ReadVarInt() => Read(static r => r.Read7BitEncodedInt());   // varint

    public byte[] ReadBytes()
    {
        int length = ReadVarInt();
        if (length < 0 || length > Remaining)
            throw new InvalidDataException($"Byte field of {length} bytes, {Remaining} remain.");
        return _reader.ReadBytes(length);
    }

    public void Dispose() { _reader.Dispose(); _stream.Dispose(); }

    private T Read<T>(Func<BinaryReader, T> read)
    {
        try
        {
            return read(_reader);
        }
        // BinaryReader reports a short stream as EndOfStreamException (an IOException) and a
        // malformed 7-bit length as FormatException; both mean the packet is malformed.
        catch (Exception e) when (e is IOException or FormatException)
        {
            throw new InvalidDataException("Packet data ends before the field it declares.", e);
        }
    }
}
