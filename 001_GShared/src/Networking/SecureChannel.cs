/*
 * Sets up an authenticated, encrypted channel over a stream. The client sends a header plus an
 * ephemeral P-256 key. The server answers with the header, a random salt, its own ephemeral key,
 * its long-term identity key and a signature over the client hello and these fields. Both sides
 * build the same server hello bytes and hash both hellos into the HKDF info, which yields separate
 * AES-GCM keys for each direction. After that, every frame is a 4-byte length followed by
 * ciphertext and tag, with the nonce taken from a per-direction counter. Both ends must therefore
 * process frames in exactly the order they were written.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;

namespace GShared.Networking;

public sealed class SecureChannel : IDisposable
{
    /// <summary>
    /// The HKDF info is this prefix followed by the SHA-256 hash of both hellos, so the derived
    /// keys depend on every handshake byte.
    /// </summary>
    private static readonly byte[] HkdfInfoPrefix = Encoding.ASCII.GetBytes("lanlabex-handshake-v3");
    /// <summary>
    /// Goes first in the signed payload, so that the identity key's signature covers this handshake
    /// format only.
    /// </summary>
    private static readonly byte[] SignatureContext = Encoding.ASCII.GetBytes("lanlabex-server-hello-v3");
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// The upper bound on any handshake blob read by ReadBlobAsync. Without it, the 2-byte length
    /// prefix alone would allow up to 65535 bytes.
    /// </summary>
    private const int MaxKeySize = 1024;
    private readonly Stream _stream;
    private readonly AesGcm _sendCipher;
    private readonly AesGcm _receiveCipher;
    /// <summary>
    /// Both counters start at zero and advance once per frame. Each fills the low 8 bytes of the
    /// 12-byte nonce, and the top 4 bytes stay zero.
    /// </summary>
    private ulong _sendCounter;
    private ulong _receiveCounter;

    /// <summary>
    /// SHA-256 fingerprint of the server's identity key.
    /// </summary>
    public string? ServerFingerprint { get; }

    /// <summary>
    /// The key arrays passed in are zeroed once the ciphers are built, so callers must not use them
    /// afterward.
    /// </summary>
    private SecureChannel(Stream stream, byte[] sendKey, byte[] receiveKey, string? serverFingerprint)
    {
        _stream = stream;
        _sendCipher = new AesGcm(sendKey, TagSize);
        _receiveCipher = new AesGcm(receiveKey, TagSize);
        ServerFingerprint = serverFingerprint;
        CryptographicOperations.ZeroMemory(sendKey);
        CryptographicOperations.ZeroMemory(receiveKey);
    }

    public static async Task<SecureChannel> AcceptHandshakeAsync(Stream stream, ServerIdentity identity, CancellationToken ct = default)
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var localPublicKey = ecdh.ExportSubjectPublicKeyInfo();
        byte[] clientPublicKey;
        try
        {
            // Returns only the client's public key blob. The header has already been checked
            // against the local magic and version.
            clientPublicKey = await ReadClientHelloAsync(stream, ct);
        }
        catch (ProtocolVersionMismatchException)
        {
            // Answer the old client with our header so it raises its own
            // mismatch error instead of a bare disconnect.
            try
            {
                using var abort = new MemoryStream();
                WriteHelloHeader(abort);
                await stream.WriteAsync(abort.ToArray(), ct);
                await stream.FlushAsync(ct);
            }
            catch (IOException) { }
            throw;
        }

        // Rebuilds the client hello byte for byte from the received key. This works because the
        // received header was validated to equal the one WriteHelloHeader writes.
        var clientHello = BuildClientHello(clientPublicKey);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        // The signature covers the client's exact hello, so a signed reply cannot be replayed to a
        // client that used a different ephemeral key.
        var payload = SignedPayload(clientHello, salt, localPublicKey, identity.PublicKeySpki);
        var signature = identity.Sign(payload);

        using var hello = new MemoryStream();
        WriteHelloHeader(hello);
        hello.Write(salt);
        WriteBlob(hello, localPublicKey);
        WriteBlob(hello, identity.PublicKeySpki);
        WriteBlob(hello, signature);
        // The client rebuilds these same bytes from the fields it parses, and both transcripts
        // must match for the two sides to derive the same keys.
        var serverHello = hello.ToArray();
        await stream.WriteAsync(serverHello, ct);
        await stream.FlushAsync(ct);

        var (clientSend, serverSend) = DeriveKeys(ecdh, clientPublicKey, salt, clientHello, serverHello);
        // Session keys are directionally separated by role: the two directions
        // otherwise use identical (key, nonce 0) pairs, and AES-GCM is
        // catastrophically broken under nonce reuse.
        return new SecureChannel(stream, sendKey: serverSend, receiveKey: clientSend, serverFingerprint: identity.Fingerprint);
    }

    /// <summary>
    /// Performs and verifies the client side of the handshake. When pinned
    /// fingerprints are configured, the presented identity must be one of them.
    /// </summary>
    public static async Task<SecureChannel> ConnectHandshakeAsync(Stream stream, IReadOnlyCollection<string>? pinnedFingerprints = null, CancellationToken ct = default)
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var localPublicKey = ecdh.ExportSubjectPublicKeyInfo();
        var clientHello = BuildClientHello(localPublicKey);

        // The client speaks first and then blocks until the server's header arrives. A server on
        // another version answers with its own header, which makes ValidateHelloHeaderAsync throw
        // ProtocolVersionMismatchException here.
        await stream.WriteAsync(clientHello, ct);
        await stream.FlushAsync(ct);
        await ValidateHelloHeaderAsync(stream, ct);
        var salt = new byte[SaltSize];
        await stream.ReadExactlyAsync(salt, ct);
        var serverPublicKey = await ReadBlobAsync(stream, ct);
        var identityKey = await ReadBlobAsync(stream, ct);
        var signature = await ReadBlobAsync(stream, ct);
        var payload = SignedPayload(clientHello, salt, serverPublicKey, identityKey);
        // An identity key that fails to import throws CryptographicException. It is treated like a
        // bad signature, so both cases surface as the same AuthenticationException.
        bool valid;
        try
        {
            valid = ServerIdentity.Verify(identityKey, payload, signature);
        }
        catch (CryptographicException)
        {
            valid = false;
        }
        if (!valid) throw new AuthenticationException("Server handshake signature is invalid.");

        var fingerprint = ServerIdentity.ComputeFingerprint(identityKey);
        // A null or empty pin collection accepts any identity whose signature verifies. Otherwise
        // the fingerprint must match at least one pin.
        if (pinnedFingerprints is { Count: > 0 } &&
            !pinnedFingerprints.Any(pin => ServerIdentity.FingerprintEquals(pin, fingerprint)))
        {
            throw new ServerIdentityMismatchException(string.Join(" | ", pinnedFingerprints), fingerprint);
        }

        // Rebuilds the server hello from the parsed fields. Each blob is re-prefixed with its own
        // length, so the bytes equal what the server sent and hashed.
        using var hello = new MemoryStream();
        WriteHelloHeader(hello);
        hello.Write(salt);
        WriteBlob(hello, serverPublicKey);
        WriteBlob(hello, identityKey);
        WriteBlob(hello, signature);
        var (clientSend, serverSend) = DeriveKeys(ecdh, serverPublicKey, salt, clientHello, hello.ToArray());
        // The keys are swapped relative to the server side: the client seals with clientSend and
        // opens with serverSend.
        return new SecureChannel(stream, sendKey: clientSend, receiveKey: serverSend, serverFingerprint: fingerprint);
    }

    /// <summary>
    /// DeriveKeyFromHash returns the SHA-256 of the raw ECDH result, which serves as HKDF input.
    /// The salt from the server hello is the HKDF salt, and the transcript hash goes into the info.
    /// </summary>
    private static (byte[] clientSend, byte[] serverSend) DeriveKeys(ECDiffieHellman ecdh, byte[] remotePublicKey, byte[] salt, byte[] clientHello, byte[] serverHello)
    {
        using var remoteEcdh = ECDiffieHellman.Create();
        remoteEcdh.ImportSubjectPublicKeyInfo(remotePublicKey, out _);
        var sharedSecret = ecdh.DeriveKeyFromHash(remoteEcdh.PublicKey, HashAlgorithmName.SHA256);
        byte[] transcript = [.. clientHello, .. serverHello];
        var transcriptHash = SHA256.HashData(transcript);
        byte[] info = [.. HkdfInfoPrefix, .. transcriptHash];
        // 64 bytes, split into two independently directional keys: [0..32) seals
        // client->server frames, [32..64) seals server->client frames.
        var material = HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 64, salt, info);
        CryptographicOperations.ZeroMemory(sharedSecret);
        var clientSend = material[..32];
        var serverSend = material[32..];
        CryptographicOperations.ZeroMemory(material);
        return (clientSend, serverSend);
    }

    /// <summary>
    /// The parts are concatenated with no separators, and the same order must be used by the
    /// signing server and the verifying client.
    /// </summary>
    private static byte[] SignedPayload(byte[] clientHello, byte[] salt, byte[] ephemeralKey, byte[] identityKey)
    {
        var payload = new List<byte>();
        payload.AddRange(SignatureContext);
        payload.AddRange(clientHello);
        payload.AddRange(salt);
        payload.AddRange(ephemeralKey);
        payload.AddRange(identityKey);
        return payload.ToArray();
    }

    private static byte[] BuildClientHello(byte[] publicKey)
    {
        using var hello = new MemoryStream();
        WriteHelloHeader(hello);
        WriteBlob(hello, publicKey);
        return hello.ToArray();
    }

    private static void WriteHelloHeader(Stream stream)
    {
        Span<byte> header = stackalloc byte[6];
        // Header is 6 bytes: 4-byte little-endian magic then 2-byte protocol version;
        // ValidateHelloHeaderAsync checks the same two values.
        BinaryPrimitives.WriteUInt32LittleEndian(header, ProtocolConstants.Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(header[4..], ProtocolConstants.Version);
        stream.Write(header);
    }

    /// <summary>
    /// Writes a 2-byte little-endian length and then the bytes. Readers reject a length of 0 or one
    /// above MaxKeySize.
    /// </summary>
    private static void WriteBlob(Stream stream, byte[] blob)
    {
        Span<byte> length = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(length, (ushort)blob.Length);
        stream.Write(length);
        stream.Write(blob);
    }

    private static async Task<byte[]> ReadClientHelloAsync(Stream stream, CancellationToken ct)
    {
        await ValidateHelloHeaderAsync(stream, ct);
        return await ReadBlobAsync(stream, ct);
    }

    /// <summary>
    /// Magic is checked before version. A peer with the wrong magic gets InvalidDataException and
    /// no reply, while only a version difference raises the exception that AcceptHandshakeAsync
    /// answers.
    /// </summary>
    private static async Task ValidateHelloHeaderAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[6];
        await stream.ReadExactlyAsync(header, ct);
        var magic = BinaryPrimitives.ReadUInt32LittleEndian(header);
        if (magic != ProtocolConstants.Magic)
            throw new InvalidDataException($"Bad handshake magic 0x{magic:X8}.");

        var version = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(4));
        if (version != ProtocolConstants.Version)
            throw new ProtocolVersionMismatchException(version);
    }

    /// <summary>
    /// The length bytes 0x41 0x00, for example, read as 65, so exactly 65 more bytes are read.
    /// </summary>
    private static async Task<byte[]> ReadBlobAsync(Stream stream, CancellationToken ct)
    {
        var lengthBytes = new byte[2];
        await stream.ReadExactlyAsync(lengthBytes, ct);
        var length = BinaryPrimitives.ReadUInt16LittleEndian(lengthBytes);
        if (length == 0 || length > MaxKeySize)
            throw new InvalidDataException($"Invalid handshake field length {length}.");

        var blob = new byte[length];
        await stream.ReadExactlyAsync(blob, ct);
        return blob;
    }

    public async Task WriteFrameAsync(byte[] plaintext, CancellationToken ct = default)
    {
        var outgoing = EncryptFrame(plaintext);
        await _stream.WriteAsync(outgoing, ct);
        await _stream.FlushAsync(ct);
    }

    /// <summary>
    /// The frame layout is a 4-byte length, the ciphertext, then a 16-byte tag, and the length
    /// field does not count itself. A 10-byte plaintext gives a 30-byte buffer whose length field
    /// holds 26.
    /// </summary>
    private byte[] EncryptFrame(byte[] plaintext)
    {
        var outgoing = new byte[4 + plaintext.Length + TagSize];
        BinaryPrimitives.WriteUInt32LittleEndian(outgoing, (uint)(plaintext.Length + TagSize));
        Span<byte> nonce = stackalloc byte[NonceSize];
        // The counter advances here, before the write, so every call consumes a nonce even if the
        // stream write later fails.
        BinaryPrimitives.WriteUInt64LittleEndian(nonce, _sendCounter++);
        _sendCipher.Encrypt(
            nonce,
            plaintext,
            outgoing.AsSpan(4, plaintext.Length),
            outgoing.AsSpan(4 + plaintext.Length, TagSize));
        return outgoing;
    }

    public async Task<byte[]> ReadFrameAsync(CancellationToken ct = default)
    {
        var lengthBytes = new byte[4];
        await _stream.ReadExactlyAsync(lengthBytes, ct);
        // A length value of 2^31 or more becomes negative after the cast to int, so the
        // lower-bound check rejects it too.
        var frameLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(lengthBytes);
        // At least TagSize so an empty plaintext is valid; at most MaxFrameSize to bound the
        // allocation.
        if (frameLength < TagSize || frameLength > ProtocolConstants.MaxFrameSize)
            throw new InvalidDataException($"Invalid frame length {frameLength}.");

        var frame = new byte[frameLength];
        await _stream.ReadExactlyAsync(frame, ct);
        return DecryptFrame(frame);
    }

    /// <summary>
    /// A 26-byte frame yields 10 bytes of plaintext and a 16-byte tag. The receive counter advances
    /// before decrypting, so a frame that fails its tag check still uses up its nonce value.
    /// </summary>
    private byte[] DecryptFrame(byte[] frame)
    {
        Span<byte> nonce = stackalloc byte[NonceSize];
        BinaryPrimitives.WriteUInt64LittleEndian(nonce, _receiveCounter++);
        var plaintext = new byte[frame.Length - TagSize];
        _receiveCipher.Decrypt(
            nonce,
            frame.AsSpan(0, plaintext.Length),
            frame.AsSpan(plaintext.Length, TagSize),
            plaintext);
        return plaintext;
    }

    /// <summary>
    /// Only the ciphers are disposed. The stream passed to the handshake stays with the caller.
    /// </summary>
    public void Dispose()
    {
        _sendCipher.Dispose();
        _receiveCipher.Dispose();
    }

}

/// <summary>Raised when the peer runs a different protocol version, so it
/// can explain why instead of reporting a generic handshake failure.</summary>
public sealed class ProtocolVersionMismatchException(ushort remoteVersion)
    : IOException($"Server speaks protocol v{remoteVersion}; this client speaks v{ProtocolConstants.Version}.")
{
    /// <summary>
    /// Holds the version number read from the peer's header.
    /// </summary>
    public ushort RemoteVersion { get; } = remoteVersion;
}

/// <summary>Raised when a server's presented identity does not match the
/// client's pinned fingerprint. Distinct from other authentication failures so
/// clients can present it as a possible man-in-the-middle.</summary>
public sealed class ServerIdentityMismatchException(string expected, string actual)
    : AuthenticationException($"Server identity mismatch. Expected one of {expected}, got {actual}.")
{
    public string Expected { get; } = expected;
    public string Actual { get; } = actual;
}
