/*
 * Checks GanCodec: a full round trip of sprites, sounds and placement attributes, a
 * single-direction frame, Decode refusing a wrong magic, a wrong version, a truncated body, a
 * placement naming a missing sprite and trailing bytes, and Encode refusing an animation without
 * frames or with a zero duration. The two helpers build malformed input by hand.
 * SingleDirectionBody writes a raw body with PacketWriter, and Wrap puts in front of it the "GANB"
 * magic, the version byte and the varint body length, then deflates the body.
 */
using System.IO.Compression;
using GShared.Animations;
using GShared.Networking;
using Xunit;

public class GanCodecTests
{
    [Fact]
    public void AnimationRoundTripsWithSpritesSoundsAndPlacementAttributes()
    {
        var ani = new GanData { Loop = true, SetBackTo = "idle", Script = "// x" };
        ani.Sprites.Add(new GanSprite { Kind = GanSpriteKind.File, Source = "sword.png", Width = 16, Height = 8, Description = "blade" });
        ani.Sprites.Add(new GanSprite { Kind = GanSpriteKind.Shield, Param = 2, Width = 12, Height = 12 });
        var frame = new GanFrame { DurationMs = 120 };
        frame.Sounds.Add(new GanSound { File = "swing.wav", Dx = 1.5f, Dy = -2 });
        frame.Directions[3].Add(new GanPlacement { SpriteIndex = 1, X = -4, Y = 7, RotationDeg = 90, ScaleX = 2, ScaleY = 0.5f, R = 10, G = 20, B = 30, A = 128 });
        ani.Frames.Add(frame);

        var back = GanCodec.Decode(GanCodec.Encode(ani));

        Assert.True(back.Loop);
        Assert.Equal("idle", back.SetBackTo);
        // The shield sprite never set Source, so it comes back empty.
        Assert.Equal(["sword.png", ""], back.Sprites.Select(s => s.Source));
        Assert.Equal(GanSpriteKind.Shield, back.Sprites[1].Kind);
        Assert.Equal(("swing.wav", 1.5f, -2f), (back.Frames[0].Sounds[0].File, back.Frames[0].Sounds[0].Dx, back.Frames[0].Sounds[0].Dy));
        var p = Assert.Single(back.Frames[0].Directions[3]);
        Assert.Equal((1, (short)-4, (short)7, 90f, 2f, 0.5f), (p.SpriteIndex, p.X, p.Y, p.RotationDeg, p.ScaleX, p.ScaleY));
        Assert.Equal(((byte)10, (byte)20, (byte)30, (byte)128), (p.R, p.G, p.B, p.A));
        Assert.Equal(120, back.Frames[0].DurationMs);
    }

    [Fact]
    public void SingleDirectionAnimationReadsOneListAFrame()
    {
        var ani = new GanData { SingleDirection = true };
        // CreateDirections(1) gives the frame one list, matching SingleDirection.
        ani.Frames.Add(new GanFrame { Directions = GanFrame.CreateDirections(1) });

        Assert.Single(GanCodec.Decode(GanCodec.Encode(ani)).Frames[0].Directions);
    }

    [Fact]
    public void DecodeRefusesMalformedStreams()
    {
        byte[] valid = GanCodec.Encode(new GanData { Frames = [new GanFrame()] });
        byte[] body = SingleDirectionBody(placements: 0);

        // Only the magic is changed; the rest of a valid stream follows.
        Assert.Throws<InvalidDataException>(() => GanCodec.Decode([.. "GANX"u8, .. valid[4..]]));
        // Byte 4 is the version byte right after the four magic bytes; a value of 2 is refused.
        Assert.Throws<InvalidDataException>(() => GanCodec.Decode([.. valid[..4], 2, .. valid[5..]]));
        // The header still declares the shortened length, so the body itself ends one byte early.
        Assert.Throws<InvalidDataException>(() => GanCodec.Decode(Wrap(body[..^1])));
        // One placement names sprite 0 of an empty sprite table.
        Assert.Throws<InvalidDataException>(() => GanCodec.Decode(Wrap(SingleDirectionBody(placements: 1))));
        // A complete body with one extra byte appended is refused.
        Assert.Throws<InvalidDataException>(() => GanCodec.Decode(Wrap([.. body, 0])));
    }

    [Fact]
    public void EncodeRefusesNoFramesAndZeroDuration()
    {
        Assert.Throws<InvalidDataException>(() => GanCodec.Encode(new GanData()));
        Assert.Throws<InvalidDataException>(() => GanCodec.Encode(new GanData { Frames = [new GanFrame { DurationMs = 0 }] }));
    }

    // A body with no sprites and one single-direction frame; a placement there names sprite 0,
    // which the empty table does not hold.
    static byte[] SingleDirectionBody(int placements)
    {
        using var w = new PacketWriter();
        w.WriteByte(0x04);
        for (int i = 0; i < 4; i++) w.WriteString("");
        w.WriteVarInt(0);
        w.WriteVarInt(1);
        w.WriteUInt16(50);
        w.WriteByte(0);
        w.WriteVarInt(placements);
        for (int i = 0; i < placements; i++) { w.WriteVarInt(0); w.WriteInt16(0); w.WriteInt16(0); w.WriteByte(0); }
        return w.ToArray();
    }

    static byte[] Wrap(byte[] body)
    {
        using var header = new PacketWriter();
        foreach (byte b in "GANB"u8) header.WriteByte(b);
        header.WriteByte(GanCodec.Version);
        // The varint length of the uncompressed body comes before the deflated data.
        header.WriteVarInt(body.Length);
        using var output = new MemoryStream();
        output.Write(header.ToArray());
        // leaveOpen keeps output usable, and disposing the deflate stream flushes its final block
        // before ToArray reads the bytes.
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(body);
        return output.ToArray();
    }
}
