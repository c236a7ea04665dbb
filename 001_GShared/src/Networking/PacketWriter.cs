/*
 * Buffers packet fields in memory through a BinaryWriter set to UTF-8, producing the little-endian
 * byte layout that PacketRegistry.Serialize returns.
 */
namespace GShared.Networking;

public sealed class PacketWriter : IDisposable
{
    private readonly MemoryStream _stream = new();
    private readonly BinaryWriter _writer;

    public PacketWriter()
    {
        _writer = new BinaryWriter(_stream, System.Text.Encoding.UTF8);
    }

    public void WriteByte(byte value) => _writer.Write(value);
    public void WriteBool(bool value) => _writer.Write(value);
    public void WriteInt16(short value) => _writer.Write(value);
    public void WriteUInt16(ushort value) => _writer.Write(value);
    public void WriteInt32(int value) => _writer.Write(value);
    public void WriteUInt32(uint value) => _writer.Write(value);
    public void WriteInt64(long value) => _writer.Write(value);
    public void WriteUInt64(ulong value) => _writer.Write(value);
    public void WriteSingle(float value) => _writer.Write(value);
    public void WriteDouble(double value) => _writer.Write(value);
    public void WriteString(string value) => _writer.Write(value);
    /// <summary>
    /// Writes a 7-bit varint length and then the raw bytes; for 300 bytes the prefix is AC 02,
    /// since 300 is 44 plus 2 times 128.
    /// </summary>
    public void WriteBytes(ReadOnlySpan<byte> data) { _writer.Write7BitEncodedInt(data.Length); _writer.Write(data); }
    /// <summary>
    /// Negative values take the full five bytes, because their sign bits are encoded as a large
    /// unsigned number.
    /// </summary>
    public void WriteVarInt(int value) => _writer.Write7BitEncodedInt(value);   // varint
    public byte[] ToArray() => _stream.ToArray();
    public void Dispose() { _writer.Dispose(); _stream.Dispose(); }
}
