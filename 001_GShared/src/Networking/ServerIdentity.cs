using System.Security.Cryptography;
using System.Text;

namespace GShared.Networking;

/// <summary>
/// The server's long-term P-256 signing identity, addressed by the SHA-256
/// fingerprint of its SubjectPublicKeyInfo. Clients pin the fingerprint
/// (TOFU) and the server signs its handshake hello with this key, so a
/// handshake-terminating man in the middle cannot forge it.
/// </summary>
public sealed class ServerIdentity : IDisposable
{
    public const string FingerprintPrefix = "sha256:";

    private readonly ECDsa _key;

    /// <summary>SubjectPublicKeyInfo (DER) of the public key.</summary>
    public byte[] PublicKeySpki { get; }

    /// <summary><c>sha256:</c> + lowercase hex of SHA-256(PublicKeySpki).</summary>
    public string Fingerprint { get; }

    private ServerIdentity(ECDsa key)
    {
        _key = key;
        PublicKeySpki = key.ExportSubjectPublicKeyInfo();
        Fingerprint = ComputeFingerprint(PublicKeySpki);
    }

    /// <summary>
    /// In-memory identity for runs where pinning is disabled. Its fingerprint
    /// is unstable, so it can never be pinned - never ship this as the
    /// server's only identity.
    /// </summary>
    public static ServerIdentity CreateEphemeral() =>
        new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    /// <summary>Loads the PKCS#8 PEM key at <paramref name="path"/>, generating
    /// and persisting one on first use.</summary>
    public static ServerIdentity LoadOrCreate(string path)
    {
        if (File.Exists(path))
        {
            var loaded = ECDsa.Create();
            try
            {
                loaded.ImportFromPem(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                loaded.Dispose();
                throw new InvalidDataException(
                    $"Server identity key '{path}' is unreadable. Restore it from backup, or delete it to generate a new one (clients that pinned the old key will refuse to connect).", ex);
            }

            // KeySize alone is checked, so any 256-bit curve would pass here, not just P-256.
            if (loaded.KeySize != 256)
            {
                loaded.Dispose();
                throw new InvalidDataException($"Server identity key '{path}' is not a P-256 key.");
            }

            return new ServerIdentity(loaded);
        }

        var created = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // GetFullPath ensures a bare file name still has a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // On Unix the private key file is created readable by its owner alone, so no other user can
        // read it at any moment; on Windows the file keeps inherited permissions.
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var writer = new StreamWriter(path, options))
            writer.Write(created.ExportPkcs8PrivateKeyPem());
        // The create mode applies to a new file only; this restricts a file that already stood here.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return new ServerIdentity(created);
    }

    /// <summary>Signs <paramref name="data"/> (IEEE P1363 r||s, SHA-256).</summary>
    public byte[] Sign(byte[] data) =>
        _key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    /// <summary>Verifies an identity-key signature using only the public key.</summary>
    public static bool Verify(byte[] publicKeySpki, byte[] data, byte[] signature)
    {
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(publicKeySpki, out _);
        // Rejects non-256-bit identity keys so the fixed-size P1363 signature format matches the
        // one Sign produces.
        if (key.KeySize != 256) return false;
        return key.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    public static string ComputeFingerprint(byte[] publicKeySpki) =>
        FingerprintPrefix + Convert.ToHexString(SHA256.HashData(publicKeySpki)).ToLowerInvariant();

    /// <summary>Constant-time pin comparison, tolerant of casing and the
    /// optional <c>sha256:</c> prefix.</summary>
    public static bool FingerprintEquals(string a, string b)
    {
        // A null pin never matches, even against another null.
        if (a is null || b is null) return false;
        var left = Encoding.ASCII.GetBytes(Normalize(a));
        var right = Encoding.ASCII.GetBytes(Normalize(b));
        // FixedTimeEquals returns false at once on differing lengths; only equal-length
        // fingerprints are compared in constant time.
        return CryptographicOperations.FixedTimeEquals(left, right);
    }

    private static string Normalize(string fingerprint)
    {
        // Trimming and lowercasing let a pin pasted with spaces or uppercase hex, such as "
        // SHA256:AB..", still match.
        var value = fingerprint.Trim().ToLowerInvariant();
        return value.StartsWith(FingerprintPrefix, StringComparison.Ordinal)
            ? value
            : FingerprintPrefix + value;
    }

    public void Dispose() => _key.Dispose();
}
