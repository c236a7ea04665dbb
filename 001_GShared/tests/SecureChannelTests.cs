/*
 * Tests an encrypted, pinned framing channel and the server identity it rests on, over real
 * loopback TCP sockets. Each channel test builds a connected socket pair and starts the server's
 * accept handshake without awaiting it. It then runs the client handshake and only afterwards
 * awaits the server side, so the two handshakes proceed together. The channel cases are
 * fingerprint pinning, refusal of a hand-written hello with another version, and a frame whose bit
 * is flipped after the handshake. The identity cases are key persistence, an unreadable key file,
 * signatures and fingerprint comparison.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using GShared.Networking;
using Xunit;

public class SecureChannelTests
{
    /// <summary>
    /// Built once for the class and shared by the channel tests; each test's accept side signs with
    /// this key and its fingerprint is the pin.
    /// </summary>
    static readonly ServerIdentity Identity = ServerIdentity.CreateEphemeral();

    [Fact]
    public async Task PinnedHandshakeCarriesFramesBothWays()
    {
        var (serverStream, clientStream) = await ConnectedPair();
        // Awaited only after the client handshake below has started, so the server is not left
        // waiting for a hello that has not been sent.
        var accept = SecureChannel.AcceptHandshakeAsync(serverStream, Identity);
        // The pin is upper-cased, so accepting it shows that pin matching ignores case.
        using var client = await SecureChannel.ConnectHandshakeAsync(clientStream, [Identity.Fingerprint.ToUpperInvariant()]);
        using var server = await accept;

        await client.WriteFrameAsync([1, 2, 3]);
        Assert.Equal([1, 2, 3], await server.ReadFrameAsync());
        // An empty frame must arrive as an empty payload rather than being taken for the end of
        // the stream.
        await server.WriteFrameAsync([]);
        Assert.Empty(await client.ReadFrameAsync());
        // The client reports the fingerprint in the identity's own form, not in the upper-cased
        // form of the pin it was given.
        Assert.Equal(Identity.Fingerprint, client.ServerFingerprint);
    }

    [Fact]
    public async Task AWrongPinIsRefused()
    {
        var (serverStream, clientStream) = await ConnectedPair();
        // The server side is left running; only the client's refusal is asserted.
        _ = SecureChannel.AcceptHandshakeAsync(serverStream, Identity);

        // The pin comes from a freshly made identity, so it cannot match the shared one.
        await Assert.ThrowsAsync<ServerIdentityMismatchException>(() =>
            SecureChannel.ConnectHandshakeAsync(clientStream, [ServerIdentity.CreateEphemeral().Fingerprint]));
    }

    [Fact]
    public async Task AnotherProtocolVersionIsRefused()
    {
        var (serverStream, clientStream) = await ConnectedPair();
        var accept = SecureChannel.AcceptHandshakeAsync(serverStream, Identity);

        // Raw bytes sent in place of a client handshake; the server must refuse them and report 4
        // as the remote version.
        await clientStream.WriteAsync(new byte[] { 0x4C, 0x41, 0x52, 0x47, 4, 0, 1, 0, 0 });

        var refused = await Assert.ThrowsAsync<ProtocolVersionMismatchException>(() => accept);
        Assert.Equal(4, refused.RemoteVersion);
    }

    [Fact]
    public async Task AFrameChangedInTransitFailsToDecrypt()
    {
        var (serverStream, clientStream) = await ConnectedPair();
        // The wrapper is in place from the start but unarmed, so the handshake passes through it
        // unchanged.
        var tampering = new TamperingStream(serverStream);
        var accept = SecureChannel.AcceptHandshakeAsync(tampering, Identity);
        using var client = await SecureChannel.ConnectHandshakeAsync(clientStream);
        using var server = await accept;

        // Armed only after both handshakes, so the single flipped bit lands in the data frame.
        tampering.Armed = true;
        await client.WriteFrameAsync([1, 2, 3, 4, 5]);

        // Any CryptographicException subtype satisfies the assertion.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => server.ReadFrameAsync());
    }

    /// <summary>
    /// Binding to port 0 lets the system pick a free port, which is read back from LocalEndpoint.
    /// The listener is stopped after its one accept; the accepted connection stays open.
    /// </summary>
    static async Task<(Stream Server, Stream Client)> ConnectedPair()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        listener.Stop();
        return (server.GetStream(), client.GetStream());
    }

    // Flips one bit of the next read that is longer than a frame's length prefix.
    sealed class TamperingStream(Stream inner) : Stream
    {
        public bool Armed;

        /// <summary>
        /// Only the synchronous Read is overridden. Stream's default async reads fall back to it,
        /// so async reads by the channel are tampered with as well.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = inner.Read(buffer, offset, count);
            // Disarming after the first flip ensures that exactly one bit changes. Reads of four
            // bytes or fewer are passed through untouched.
            if (Armed && count > 4 && read > 0) { buffer[offset] ^= 1; Armed = false; }
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        public override void Flush() => inner.Flush();
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}

public class ServerIdentityTests
{
    [Fact]
    public void LoadOrCreateKeepsOneKeyAndRefusesAnUnreadableOne()
    {
        // The "keys" folder does not exist yet, so LoadOrCreate has to create it before writing
        // the file.
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "keys", "identity.pem");

        using var created = ServerIdentity.LoadOrCreate(path);
        // The second call finds the file written by the first, so equal fingerprints show that the
        // key was saved and read back.
        using var loaded = ServerIdentity.LoadOrCreate(path);

        Assert.Equal(created.Fingerprint, loaded.Fingerprint);
        File.WriteAllText(path, "not a key");
        // Garbage in the file raises InvalidDataException instead of being replaced by a new key.
        Assert.Throws<InvalidDataException>(() => ServerIdentity.LoadOrCreate(path));
    }

    [Fact]
    public void SignatureVerifiesWithThePublicKeyOnly()
    {
        using var identity = ServerIdentity.CreateEphemeral();
        byte[] signature = identity.Sign([1, 2, 3]);

        // Verify is static and needs only the SPKI public key, not the identity object.
        Assert.True(ServerIdentity.Verify(identity.PublicKeySpki, [1, 2, 3], signature));
        Assert.False(ServerIdentity.Verify(identity.PublicKeySpki, [1, 2, 4], signature));
    }

    [Fact]
    public void FingerprintEqualsIgnoresCaseSpacesAndThePrefix()
    {
        using var identity = ServerIdentity.CreateEphemeral();
        // Drops the prefix to leave the bare hex digits.
        string hex = identity.Fingerprint[ServerIdentity.FingerprintPrefix.Length..];

        Assert.True(ServerIdentity.FingerprintEquals($"  {hex.ToUpperInvariant()} ", identity.Fingerprint));
        Assert.True(ServerIdentity.FingerprintEquals("SHA256:" + hex, identity.Fingerprint));
        // Only the last hex digit changes, so the comparison must fail on a single-character
        // difference.
        Assert.False(ServerIdentity.FingerprintEquals(hex[..^1] + (hex[^1] == '0' ? '1' : '0'), identity.Fingerprint));
    }
}
