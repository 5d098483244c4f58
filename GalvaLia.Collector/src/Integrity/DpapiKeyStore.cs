using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace GalvaLia.Collector.Integrity;

/// <summary>
/// Persists the Integrity Module's Ed25519 signing key at rest using the
/// Windows Data Protection API. The on-disk format is a single opaque blob
/// produced by <c>ProtectedData.Protect</c>; only a process on the same
/// machine (or, with per-user scope, under the same account) can decrypt
/// it, and no plaintext copy is written to disk.
///
/// `ProtectedData` is Windows-only (it wraps <c>CryptProtectData</c> /
/// <c>CryptUnprotectData</c>), hence the platform-support attribute. The
/// rest of the Collector's signing code does not depend on this type — see
/// <see cref="GalvaLia.Common.Crypto.IEventSigner"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiKeyStore
{
    private readonly string _keyDirectory;
    private readonly string _sealedKeyPath;
    private readonly string _publicKeyPath;
    private readonly DataProtectionScope _scope;

    /// <param name="keyDirectory">
    /// Directory holding the sealed key and the published public half.
    /// Created if missing, with the ACLs inherited from its parent.
    /// </param>
    /// <param name="sealedKeyFilename">Filename of the DPAPI-protected private key blob.</param>
    /// <param name="publicKeyFilename">Filename of the hex-encoded 32-byte public key.</param>
    /// <param name="scope">
    /// Per-machine (every process on the box) vs. per-user. Per-machine is
    /// correct for a service that runs under a service account and must be
    /// able to read its own key after a reboot.
    /// </param>
    public DpapiKeyStore(
        string keyDirectory,
        string sealedKeyFilename,
        string publicKeyFilename,
        GalvaLia.Common.Platform.Scope scope)
    {
        // Whitespace-only names are refused up front, because Path.Combine would otherwise build a
        // path inside the wrong directory.
        ArgumentException.ThrowIfNullOrWhiteSpace(keyDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(sealedKeyFilename);
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKeyFilename);

        _keyDirectory = keyDirectory;
        _sealedKeyPath = Path.Combine(keyDirectory, sealedKeyFilename);
        _publicKeyPath = Path.Combine(keyDirectory, publicKeyFilename);
        // Any scope other than LocalMachine maps to CurrentUser, so a key sealed per-user cannot
        // be opened by the same service running under another account.
        _scope = scope == GalvaLia.Common.Platform.Scope.LocalMachine
            ? DataProtectionScope.LocalMachine
            : DataProtectionScope.CurrentUser;
    }

    /// <summary>True if the DPAPI blob (and its public twin) already exist on disk.</summary>
    public bool KeyExists => File.Exists(_sealedKeyPath) && File.Exists(_publicKeyPath);

    /// <summary>
    /// Encrypts a copy of the Ed25519 private seed using DPAPI and writes
    /// both the sealed blob and the matching public key to disk. The
    /// directory is created if missing. Each file is written to a temp
    /// sibling first and then moved or replaced over the target, so a crash
    /// mid-write never leaves a torn blob that the next startup would try
    /// (and fail) to unseal.
    /// </summary>
    /// <exception cref="ArgumentException">Either key is not exactly 32 bytes.</exception>
    public void Save(ReadOnlySpan<byte> privateKey32, ReadOnlySpan<byte> publicKey32)
    {
        if (privateKey32.Length != 32)
            throw new ArgumentException("Ed25519 private seed must be 32 bytes.", nameof(privateKey32));
        if (publicKey32.Length != 32)
            throw new ArgumentException("Ed25519 public key must be 32 bytes.", nameof(publicKey32));

        Directory.CreateDirectory(_keyDirectory);

        // Additional entropy so blobs protected for one feature cannot be
        // replayed as blobs for another.
        byte[] entropy = "GalvaLia.TIM.v1"u8.ToArray();

        // ProtectedData needs an array, so the seed is copied and the copy zeroed even when
        // Protect throws.
        byte[] privateKeyCopy = privateKey32.ToArray();
        byte[] sealed_;
        try
        {
            sealed_ = ProtectedData.Protect(privateKeyCopy, entropy, _scope);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateKeyCopy);
        }

        // Atomically replace: write to a sibling temp, then Replace/Move.
        string sealedTemp = _sealedKeyPath + ".tmp";
        // A leftover .tmp from an earlier crash is overwritten here, so retries do not fail on it.
        File.WriteAllBytes(sealedTemp, sealed_);
        if (File.Exists(_sealedKeyPath))
        {
            // Replace needs an existing target, and Move fails if one exists; hence the two
            // branches.
            File.Replace(sealedTemp, _sealedKeyPath, destinationBackupFileName: null);
        }
        else
        {
            File.Move(sealedTemp, _sealedKeyPath);
        }

        // The public half is non-secret and is published at a stable path
        // so external tools can verify the chain independently of any IPC
        // connection.
        string publicTemp = _publicKeyPath + ".tmp";
        // Written after the sealed blob: a crash between the two leaves a sidecar that Load
        // detects and rewrites from the seed.
        File.WriteAllText(publicTemp, Convert.ToHexString(publicKey32)); // 64 hex chars, newline-free
        if (File.Exists(_publicKeyPath))
        {
            File.Replace(publicTemp, _publicKeyPath, destinationBackupFileName: null);
        }
        else
        {
            File.Move(publicTemp, _publicKeyPath);
        }
    }

    /// <summary>
    /// Reads and decrypts the sealed Ed25519 private seed.
    /// </summary>
    /// <exception cref="InvalidOperationException">No key file exists.</exception>
    /// <exception cref="IntegrityKeyUnsealException">
    /// The sealed blob could not be decrypted (wrong machine, wrong scope, or
    /// tampered-with blob). The Collector treats this as a hard startup error
    /// rather than auto-regenerating: silently replacing the trust root would
    /// look indistinguishable from tampering.
    /// </exception>
    /// <returns>The 32-byte private seed and 32-byte public key.</returns>
    public (byte[] PrivateKey32, byte[] PublicKey32) Load()
    {
        // Requires both files, even though Load rebuilds the public key; a lone sealed blob with
        // no sidecar is reported as missing.
        if (!KeyExists)
        {
            throw new InvalidOperationException(
                $"No sealed key found at {_sealedKeyPath}; call Save() first.");
        }

        byte[] sealed_ = File.ReadAllBytes(_sealedKeyPath);
        byte[] entropy = "GalvaLia.TIM.v1"u8.ToArray();

        byte[] plaintext;
        try
        {
            // Same entropy and scope as Save; a blob from another machine or scope throws
            // CryptographicException here.
            plaintext = ProtectedData.Unprotect(sealed_, entropy, _scope);
        }
        catch (CryptographicException ex)
        {
            throw new IntegrityKeyUnsealException(
                "Failed to unseal Telemetry Integrity Module key.  This typically means the " +
                "file was created on a different machine or under a different DPAPI scope; " +
                "delete it and let the Collector regenerate a fresh key pair.",
                ex);
        }

        // Ownership of `plaintext` only transfers to the caller if Load
        // returns normally. Track that with a flag so the finally block
        // below can zero the buffer on every other path.
        bool returnedSuccessfully = false;
        try
        {
            // A blob that decrypts to the wrong length is treated as corrupt rather than truncated
            // or padded.
            if (plaintext.Length != 32)
            {
                throw new InvalidDataException(
                    $"Unsealed private key has {plaintext.Length} bytes, expected 32.");
            }

            // Derive the public key from the seed with BouncyCastle so
            // the pair is self-consistent. Reading the sidecar .pub file
            // as the source of truth would let a tampered file claim a
            // key the seed does not match.
            Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters priv = new(plaintext, 0);
            Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters pub = priv.GeneratePublicKey();
            byte[] publicKey = pub.GetEncoded();

            // Repair the sidecar (best effort) so external tools
            // fingerprint the right key. Any IO failure is suppressed.
            try
            {
                byte[]? diskPublic = null;
                bool readSuccessfully = false;
                try
                {
                    // Trim lets a hand-edited sidecar with a trailing newline still match.
                    diskPublic = Convert.FromHexString(File.ReadAllText(_publicKeyPath).Trim());
                    readSuccessfully = diskPublic.Length == 32;
                }
                catch (FormatException) { /* non-hex or wrong size — treat as missing */ }
                catch (IOException)    { /* missing or unreadable — treat as missing */ }

                bool sidecarNeedsRewrite = !readSuccessfully ||
                    !CryptographicOperations.FixedTimeEquals(diskPublic!, publicKey);
                if (sidecarNeedsRewrite)
                {
                    string publicTemp = _publicKeyPath + ".tmp";
                    File.WriteAllText(publicTemp, Convert.ToHexString(publicKey));
                    if (File.Exists(_publicKeyPath)) File.Replace(publicTemp, _publicKeyPath, destinationBackupFileName: null);
                    else                              File.Move(publicTemp, _publicKeyPath);
                }
            }
            catch { /* best effort — the in-memory pair is canonical */ }

            returnedSuccessfully = true;
            // The caller now owns plaintext and should zero it when done.
            return (plaintext, publicKey);
        }
        finally
        {
            // The caller takes ownership of `plaintext` only on a
            // successful return. Zero on the (exceptional) failure path
            // so the seed bytes do not linger on the heap.
            if (!returnedSuccessfully)
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
    }
}

/// <summary>
/// Thrown when the DPAPI blob for the Integrity Module key cannot be decrypted
/// on this machine/scope. Treated by the Collector as a fatal startup error so
/// a deployment mistake or filesystem corruption surfaces immediately rather
/// than silently rotating the trust root.
/// </summary>
public sealed class IntegrityKeyUnsealException : Exception
{
    public IntegrityKeyUnsealException(string message, Exception inner) : base(message, inner) { }
}
