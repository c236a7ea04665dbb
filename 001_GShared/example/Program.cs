// Plays a game server and its client over loopback: the secure handshake with the client pinning the
// server's fingerprint, a level request, and the level sent back encoded and compressed.
using System.Net;
using System.Net.Sockets;
using GShared.Levels;
using GShared.Networking;
using GShared.Networking.Packets;

// The ephemeral identity's fingerprint is the one value the client pins in its handshake below, so
// both sides must share this instance.
using var identity = ServerIdentity.CreateEphemeral();
// Port 0 lets the operating system pick a free port, which the client reads back from
// LocalEndpoint before it connects.
var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();

// The server runs on a pool task so the client code below can connect at the same time; awaiting
// it later brings any server exception to the surface.
var server = Task.Run(async () =>
{
    using var socket = await listener.AcceptTcpClientAsync();
    using var channel = await SecureChannel.AcceptHandshakeAsync(socket.GetStream(), identity);
    var request = (LevelRequestPacket)PacketRegistry.Deserialize(await channel.ReadFrameAsync())!;

    var level = new LevelData { Width = 8, Height = 6, TilesetWidthTiles = 4, TilesetHeightTiles = 4, TilesetHint = "pics1" };
    // 48 tiles fill the 8x6 grid, and ids cycle 0 to 15, which are exactly the 16 tiles of the 4x4
    // tileset.
    level.Layers.Add(Enumerable.Range(0, 48).Select(i => (ushort)(i % 16)).ToArray());
    // i % 8 == 7 picks the last column of each 8-wide row, so column 7 blocks.
    level.Collision = Enumerable.Range(0, 48).Select(i => i % 8 == 7 ? LevelData.BlockingType : LevelData.DefaultCollisionType).ToArray();
    byte[] raw = LevelCodec.Encode(level);
    // RawSize carries the uncompressed length, which the client hands to Decompress.
    var data = new LevelDataPacket { Name = request.Name, TilesetName = level.TilesetHint, RawSize = (uint)raw.Length, DeflatedData = LevelCodec.Compress(raw) };
    await channel.WriteFrameAsync(PacketRegistry.Serialize(data));
});

using var client = new TcpClient();
await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
using var secure = await SecureChannel.ConnectHandshakeAsync(client.GetStream(), [identity.Fingerprint]);
Console.WriteLine($"Handshake done, server {secure.ServerFingerprint}");

await secure.WriteFrameAsync(PacketRegistry.Serialize(new LevelRequestPacket { Name = "start.glvl" }));
var reply = (LevelDataPacket)PacketRegistry.Deserialize(await secure.ReadFrameAsync())!;
var received = LevelCodec.Decode(LevelCodec.Decompress(reply.DeflatedData, (int)reply.RawSize));
await server;

Console.WriteLine($"Level {reply.Name} ({reply.TilesetName}): {received.Width}x{received.Height}, {received.Layers.Count} layer(s)");
// Tile (3,2) is index 2*8+3 = 19 in the row, and 19 % 16 gives id 3.
Console.WriteLine($"Tile (3,2) on layer 0: {received.GetTile(0, 3, 2)}");
// The rect spans x 6.5 to 7.5 and so overlaps blocking column 7, which prints True.
Console.WriteLine($"Rect (6.5,1) 1x1 blocked: {received.RectBlocked(6.5f, 1, 1, 1)}");
