/*
 * Turns a GanData into a GANB byte array and back. Encode first runs Validate inside EncodeBody,
 * so a model the decoder would reject throws before any output is built. It then writes the magic,
 * the version and the raw body length, and deflates the body after them. Decode checks the header,
 * has Inflate produce exactly the declared number of body bytes, then hands those to DecodeBody.
 * DecodeBody reads fields in the same order EncodeBody writes them and enforces the same caps.
 * Both sides use the flag constants and Magic, so a change to the layout must touch both.
 */
using System.IO.Compression;
using GShared.Networking;

namespace GShared.Animations;

/// <summary>
/// Binary wire format for a GAN animation: a GANB header around a deflate body, so both ends share one model
/// (<see cref="GanData"/> / <see cref="GanFrame"/> / <see cref="GanPlacement"/> / <see cref="GanSound"/> /
/// <see cref="GanSprite"/>).
///
/// Stream: "GANB", version byte, then a varint for the raw body length, followed by the deflated body. The header
/// stays uncompressed, so a bad magic or version is reported before any inflate cost.
///
/// Body: a flags byte (loop / continuous / single-direction), the setbackto, default head/body names and the
/// script as strings, the sprite table (varint count, then per sprite its kind, source, param, source rect and
/// description), and the frames (varint count of 1-4096), each with its 16-bit duration, up to 255 sounds, then
/// one placement list per <see cref="GanData.DirectionCount"/>.
/// Varints carry indices and counts, 16-bit signed/unsigned values carry coordinates and sizes.
/// Each placement carries an attribute byte, bit 0 rotation, bit 1 scale, bit 2 tint, and bit 3 alpha,
/// followed by the values of each set bit.
/// </summary>
public static class GanCodec
{
    /// <summary>
    /// Decode rejects any other version byte, so changing the layout means bumping this value.
    /// </summary>
    public const byte Version = 1;

    // Header flags.
    private const byte FlagLoop           = 0x01;
    private const byte FlagContinuous     = 0x02;
    private const byte FlagSingleDirection = 0x04;
    /// <summary>
    /// Used as a mask: a flags byte with any bit outside these three fails decoding rather than
    /// being silently ignored.
    /// </summary>
    private const byte KnownFlags          = FlagLoop | FlagContinuous | FlagSingleDirection;
    // Per-placement attribute flags.
    private const byte AttrRotation = 0x01;
    private const byte AttrScale    = 0x02;
    private const byte AttrTint     = 0x04;
    private const byte AttrAlpha    = 0x08;
    /// <summary>
    /// Same role as KnownFlags, checked on each placement's attribute byte.
    /// </summary>
    private const byte KnownAttrs   = AttrRotation | AttrScale | AttrTint | AttrAlpha;

    /// <summary>Decoder caps.</summary>
    public const int MaxSprites = 4096;
    public const int MaxFrames = 4096;
    /// <summary>
    /// Applied to each direction list separately, so one frame can hold up to 4 × 1024 placements.
    /// </summary>
    public const int MaxPlacements = 1024;  // per frame per direction
    /// <summary>Encode-side cap on the script block.</summary>
    public const int MaxScriptLength = 0x040000;   // 256 KiB
    /// <summary>
    /// Counted in UTF-16 chars by CheckName, not in encoded bytes.
    /// </summary>
    public const int MaxNameLength = 200;   // source files, sounds, descriptions and header names

    public static byte[] Encode(GanData ani)
    {
        // The body is built before the header because the header carries its uncompressed length.
        var body = EncodeBody(ani);

        using var header = new PacketWriter();
        foreach (var m in Magic)
            header.WriteByte(m);
        header.WriteByte(Version);
        header.WriteVarInt(body.Length);

        using var output = new MemoryStream();
        output.Write(header.ToArray());
        // Disposing the deflate stream at the end of this block flushes its final compressed block
        // into output. leaveOpen keeps output usable for the ToArray call after it.
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(body);
        return output.ToArray();
    }

    /// <exception cref="InvalidDataException">Anything that is not a well-formed GANB stream.</exception>
    public static GanData Decode(byte[] data)
    {
        using var reader = new PacketReader(data, 0, data.Length);
        foreach (var m in Magic)
            if (reader.Remaining == 0 || reader.ReadByte() != m)
                throw new InvalidDataException("Not a GANB file (bad magic).");
        var version = reader.ReadByte();
        if (version != Version)
            throw new InvalidDataException($"Unsupported GANB version {version} (expected {Version}).");
        var rawSize = reader.ReadVarInt();
        // A decoded varint can come out negative, so a negative size is rejected before it reaches
        // Inflate.
        if (rawSize < 0)
            throw new InvalidDataException($"Invalid GANB raw size {rawSize}.");
        // Offset of the first compressed byte: everything the reader has consumed so far. For
        // example, 4 magic bytes, 1 version byte and a 2-byte varint give an offset of 7.
        var bodyStart = data.Length - reader.Remaining;
        return DecodeBody(Inflate(data, bodyStart, rawSize));
    }

    private static byte[] EncodeBody(GanData ani)
    {
        // Runs before any byte is written, so a failing model never produces a partial body.
        Validate(ani);
        using var writer = new PacketWriter();
        // Packs the three booleans into one byte. For example, Loop plus SingleDirection gives
        // 0x05.
        byte flags = 0;
        if (ani.Loop) flags |= FlagLoop;
        if (ani.Continuous) flags |= FlagContinuous;
        if (ani.SingleDirection) flags |= FlagSingleDirection;
        writer.WriteByte(flags);
        writer.WriteString(ani.SetBackTo);
        writer.WriteString(ani.DefaultHead);
        writer.WriteString(ani.DefaultBody);
        writer.WriteString(ani.Script);

        writer.WriteVarInt(ani.Sprites.Count);
        foreach (var s in ani.Sprites)
        {
            writer.WriteByte((byte)s.Kind);
            writer.WriteString(s.Source);
            writer.WriteByte(s.Param);
            writer.WriteUInt16(s.X);
            writer.WriteUInt16(s.Y);
            writer.WriteUInt16(s.Width);
            writer.WriteUInt16(s.Height);
            writer.WriteString(s.Description);
        }

        writer.WriteVarInt(ani.Frames.Count);
        foreach (var frame in ani.Frames)
        {
            writer.WriteUInt16(frame.DurationMs);
            // Validate caps sounds at 255, so this cast cannot truncate.
            writer.WriteByte((byte)frame.Sounds.Count);
            foreach (var sound in frame.Sounds)
            {
                writer.WriteString(sound.File);
                writer.WriteSingle(sound.Dx);
                writer.WriteSingle(sound.Dy);
            }
            // Validate guarantees exactly DirectionCount lists here, which is also how many
            // DecodeBody will read back.
            foreach (var direction in frame.Directions)
            {
                writer.WriteVarInt(direction.Count);
                foreach (var placement in direction)
                {
                    writer.WriteVarInt(placement.SpriteIndex);
                    writer.WriteInt16(placement.X);
                    writer.WriteInt16(placement.Y);
                    // Only attributes that differ from their defaults are flagged and written. A
                    // placement with rotation 0, scale 1/1 and full white opaque colour gets attrs
                    // 0 and costs one byte. ScaleX = 2 gives 0x02 followed by both scale floats.
                    byte attrs = 0;
                    if (placement.HasRotation) attrs |= AttrRotation;
                    if (placement.HasScale) attrs |= AttrScale;
                    if (placement.HasTint) attrs |= AttrTint;
                    if (placement.HasAlpha) attrs |= AttrAlpha;
                    writer.WriteByte(attrs);
                    if (placement.HasRotation) writer.WriteSingle(placement.RotationDeg);
                    if (placement.HasScale)
                    {
                        writer.WriteSingle(placement.ScaleX);
                        writer.WriteSingle(placement.ScaleY);
                    }
                    if (placement.HasTint)
                    {
                        writer.WriteByte(placement.R);
                        writer.WriteByte(placement.G);
                        writer.WriteByte(placement.B);
                    }
                    if (placement.HasAlpha)
                        writer.WriteByte(placement.A);
                }
            }
        }
        return writer.ToArray();
    }

    private static GanData DecodeBody(byte[] body)
    {
        using var reader = new PacketReader(body, 0, body.Length);
        var flags = reader.ReadByte();
        // ~KnownFlags keeps only the unknown bits, so for example a flags byte of 0x09 fails on
        // bit 3.
        if ((flags & ~KnownFlags) != 0)
            throw new InvalidDataException($"Unsupported GANB flags 0x{flags:X2}.");

        // The four strings are read in the same order EncodeBody writes them; swapping either side
        // would shift every later field.
        var ani = new GanData
        {
            Loop = (flags & FlagLoop) != 0,
            Continuous = (flags & FlagContinuous) != 0,
            SingleDirection = (flags & FlagSingleDirection) != 0,
            SetBackTo = reader.ReadString(),
            DefaultHead = reader.ReadString(),
            DefaultBody = reader.ReadString(),
            Script = reader.ReadString(),
        };

        var spriteCount = reader.ReadVarInt();
        if (spriteCount < 0 || spriteCount > MaxSprites)
            throw new InvalidDataException($"Sprite count {spriteCount} out of range 0-{MaxSprites}.");
        for (var i = 0; i < spriteCount; i++)
        {
            var kind = reader.ReadByte();
            // Param is the last enum member, so any larger byte has no kind. A byte cannot be
            // negative, so no lower check is needed.
            if (kind > (byte)GanSpriteKind.Param)
                throw new InvalidDataException($"Sprite {i} has unknown kind {kind}.");
            var sprite = new GanSprite
            {
                Kind = (GanSpriteKind)kind,
                Source = reader.ReadString(),
                Param = reader.ReadByte(),
                X = reader.ReadUInt16(),
                Y = reader.ReadUInt16(),
                Width = reader.ReadUInt16(),
                Height = reader.ReadUInt16(),
                Description = reader.ReadString(),
            };
            if (sprite.Width == 0 || sprite.Height == 0)
                throw new InvalidDataException($"Sprite {i} has empty source rect.");
            ani.Sprites.Add(sprite);
        }

        var frameCount = reader.ReadVarInt();
        // An animation must have at least one frame, the same rule Validate applies on encode.
        if (frameCount < 1 || frameCount > MaxFrames)
            throw new InvalidDataException($"Frame count {frameCount} out of range 1-{MaxFrames}.");

        // Depends on SingleDirection, which was decoded above: 1 list per frame when set,
        // otherwise 4.
        var directionCount = ani.DirectionCount;
        for (var f = 0; f < frameCount; f++)
        {
            var frame = new GanFrame
            {
                DurationMs = reader.ReadUInt16(),
                Directions = GanFrame.CreateDirections(directionCount),
            };
            if (frame.DurationMs == 0)
                throw new InvalidDataException($"Frame {f} has zero duration.");
            // A byte count, so 0 to 255 sounds, with no further cap.
            var soundCount = reader.ReadByte();
            for (var s = 0; s < soundCount; s++)
                frame.Sounds.Add(new GanSound { File = reader.ReadString(), Dx = reader.ReadSingle(), Dy = reader.ReadSingle() });

            for (var dir = 0; dir < directionCount; dir++)
            {
                var count = reader.ReadVarInt();
                if (count < 0 || count > MaxPlacements)
                    throw new InvalidDataException($"Frame {f} placement count {count} out of range 0-{MaxPlacements}.");
                for (var i = 0; i < count; i++)
                {
                    var placement = new GanPlacement
                    {
                        SpriteIndex = reader.ReadVarInt(),
                        X = reader.ReadInt16(),
                        Y = reader.ReadInt16(),
                    };
                    // Sprites are decoded before frames, so every index can be checked against the
                    // final sprite count.
                    if (placement.SpriteIndex < 0 || placement.SpriteIndex >= spriteCount)
                        throw new InvalidDataException($"Frame {f} references sprite {placement.SpriteIndex}, file holds {spriteCount}.");
                    var attrs = reader.ReadByte();
                    if ((attrs & ~KnownAttrs) != 0)
                        throw new InvalidDataException($"Frame {f} placement has unknown attr flags 0x{attrs:X2}.");
                    // Attributes whose bit is clear keep the GanPlacement defaults (rotation 0,
                    // scale 1, colour 255), which makes an encode/decode round trip give back the
                    // same values.
                    if ((attrs & AttrRotation) != 0) placement.RotationDeg = reader.ReadSingle();
                    if ((attrs & AttrScale) != 0)
                    {
                        placement.ScaleX = reader.ReadSingle();
                        placement.ScaleY = reader.ReadSingle();
                    }
                    if ((attrs & AttrTint) != 0)
                    {
                        placement.R = reader.ReadByte();
                        placement.G = reader.ReadByte();
                        placement.B = reader.ReadByte();
                    }
                    if ((attrs & AttrAlpha) != 0)
                        placement.A = reader.ReadByte();
                    frame.Directions[dir].Add(placement);
                }
            }
            ani.Frames.Add(frame);
        }

        // Leftover bytes mean the body did not match this layout, so they fail decoding instead of
        // being ignored.
        if (reader.Remaining != 0)
            throw new InvalidDataException($"{reader.Remaining} trailing bytes after frame section.");
        return ani;
    }

    /// <summary>Encode-side bounds a decoder would refuse, so a save fails loudly instead of shipping unloadable bytes.</summary>
    private static void Validate(GanData ani)
    {
        // Mirrors the decoder's caps and adds checks the decoder does not make, such as script
        // length, non-File sprites naming a source, and empty sound files.
        CheckName(ani.SetBackTo, nameof(ani.SetBackTo));
        CheckName(ani.DefaultHead, nameof(ani.DefaultHead));
        CheckName(ani.DefaultBody, nameof(ani.DefaultBody));
        if (ani.Script.Length > MaxScriptLength)
            throw new InvalidDataException($"Script length {ani.Script.Length} exceeds {MaxScriptLength}.");
        if (ani.Sprites.Count > MaxSprites)
            throw new InvalidDataException($"Sprite count {ani.Sprites.Count} exceeds {MaxSprites}.");
        for (var s = 0; s < ani.Sprites.Count; s++)
        {
            var sprite = ani.Sprites[s];
            CheckName(sprite.Source, $"sprite {s} source");
            if (sprite.Description.Length > MaxNameLength)
                throw new InvalidDataException($"Sprite {s} description exceeds {MaxNameLength} chars.");
            // A Head, Body or other non-File sprite must leave Source empty.
            if (sprite.Kind != GanSpriteKind.File && sprite.Source.Length != 0)
                throw new InvalidDataException($"Sprite {s} is {sprite.Kind} but names a source file.");
            if (sprite.Width == 0 || sprite.Height == 0)
                throw new InvalidDataException($"Sprite {s} has empty source rect.");
        }
        // Rejects both an empty frame list and more than MaxFrames, matching the decoder's range
        // of 1-4096.
        if (ani.Frames.Count is 0 or > MaxFrames)
            throw new InvalidDataException($"Frame count {ani.Frames.Count} must be 1-{MaxFrames}.");
        var directionCount = ani.DirectionCount;
        for (var f = 0; f < ani.Frames.Count; f++)
        {
            var frame = ani.Frames[f];
            if (frame.DurationMs == 0)
                throw new InvalidDataException($"Frame {f} has zero duration.");
            // Catches a frame whose list count disagrees with SingleDirection. For example, a
            // frame left with its default 4 lists in a single-direction animation throws here,
            // because writing 4 lists would desynchronise a decoder that reads only 1.
            if (frame.Directions.Length != directionCount)
                throw new InvalidDataException($"Frame {f} has {frame.Directions.Length} directions, expected {directionCount}.");
            if (frame.Sounds.Count > byte.MaxValue)
                throw new InvalidDataException($"Frame {f} has {frame.Sounds.Count} sounds, max {byte.MaxValue}.");
            foreach (var sound in frame.Sounds)
            {
                // An empty file is refused on encode only; the decoder accepts one.
                if (sound.File.Length == 0)
                    throw new InvalidDataException($"Frame {f} has a sound with no file.");
                CheckName(sound.File, $"frame {f} sound");
            }
            foreach (var direction in frame.Directions)
            {
                if (direction.Count > MaxPlacements)
                    throw new InvalidDataException($"Frame {f} has {direction.Count} placements, max {MaxPlacements}.");
                foreach (var placement in direction)
                {
                    // Each index must point into the sprite table that is written ahead of the
                    // frames.
                    if (placement.SpriteIndex < 0 || placement.SpriteIndex >= ani.Sprites.Count)
                        throw new InvalidDataException($"Frame {f} references sprite {placement.SpriteIndex}, animation holds {ani.Sprites.Count}.");
                }
            }
        }
    }

    private static void CheckName(string value, string what)
    {
        if (value.Length > MaxNameLength)
            throw new InvalidDataException($"{what} exceeds {MaxNameLength} chars.");
    }

    private static byte[] Inflate(byte[] data, int offset, int rawSize)
    {
        // Every valid body holds at least the flags byte, so a declared size of 0 is rejected
        // before inflating.
        if (rawSize == 0)
            throw new InvalidDataException("GANB body is empty.");
        // Covers everything after the header; the stream is read-only, so the input array cannot
        // be written through it.
        using var compressed = new MemoryStream(data, offset, data.Length - offset, writable: false);
        using var deflate = new DeflateStream(compressed, CompressionMode.Decompress);
        // Grow with the bytes actually inflated rather than reserving the declared size up front.
        using var raw = new MemoryStream();
        // Each read asks for at most the buffer size or the bytes still missing, whichever is
        // smaller. For rawSize 100000, the first read asks for 81920 and the next for the
        // remaining 18080.
        var buffer = new byte[81920];
        var filled = 0;
        int read;
        // The loop stops as soon as the declared size is reached or deflate runs dry, so it never
        // inflates past rawSize.
        while (filled < rawSize && (read = deflate.Read(buffer, 0, Math.Min(buffer.Length, rawSize - filled))) > 0)
        {
            raw.Write(buffer, 0, read);
            filled += read;
        }
        // The deflate data ran out before reaching the declared size.
        if (filled != rawSize)
            throw new InvalidDataException($"GANB body inflated to {filled} bytes, expected {rawSize}.");
        // Reading one more byte after the declared size has been reached detects a stream that
        // holds more data than the header promised.
        if (deflate.ReadByte() != -1)
            throw new InvalidDataException($"GANB body inflated past the declared {rawSize} bytes.");
        return raw.ToArray();
    }

    /// <summary>
    /// The four ASCII bytes G, A, N, B that Encode writes and Decode compares one by one.
    /// </summary>
    private static readonly byte[] Magic = "GANB"u8.ToArray();
}
