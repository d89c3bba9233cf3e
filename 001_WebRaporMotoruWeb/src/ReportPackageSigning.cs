using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WebRaporMotoru.Web;

// Rapor paketi imzasının üretim ve doğrulaması.
internal sealed class ReportPackageSigning(string? privateKeyPath, string? trustedKeysDirectory)
{
    internal const string EntryName = "imza.json";
    internal const int MaxSignatureBytes = 2048;
    /// <summary>
    /// Unknown JSON properties fail deserialization instead of being ignored.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerOptions.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    internal string? ConfiguredKey(string id)
    {
        // With no directory configured there are no trusted keys.
        if (string.IsNullOrWhiteSpace(trustedKeysDirectory)) return null;
        // Only a missing file or directory means the key is absent; other I/O errors propagate.
        try
        {
            using var file = File.OpenRead(Path.Combine(trustedKeysDirectory, id + ".pem"));
            // Key files over 4096 bytes are rejected as an invalid signature without being read.
            if (file.Length > 4096) throw Invalid();
            using var reader = new StreamReader(file);
            return ReportPackageTrust.NormalizePublicKey(reader.ReadToEnd(), id) ?? throw Invalid();
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }

    internal IEnumerable<string> ConfiguredKeys()
    {
        if (!Directory.Exists(trustedKeysDirectory)) yield break;
        foreach (var file in Directory.EnumerateFiles(trustedKeysDirectory, "*.pem"))
        {
            var id = Path.GetFileNameWithoutExtension(file);
            if (ValidId(id) && ConfiguredKey(id) is not null) yield return id;
        }
    }
    /// <summary>
    /// Matches KeyId output: exactly 64 uppercase hex digits, so lowercase ids are rejected.
    /// </summary>
    internal static bool ValidId(string? id) => id?.Length == 64 && id.All(character => character is >= '0' and <= '9' or >= 'A' and <= 'F');
    internal static ReportPackageSignatureException Revoked(string id) => new("Rapor paketi anahtarı hedef kurulumda iptal edilmiş (" + id + ").", "revoked-key");

    /// <summary>
    /// SHA-256 of the DER SubjectPublicKeyInfo is 32 bytes, giving 64 hex characters.
    /// </summary>
    internal static string KeyId(RSA key) => Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
    private static ReportPackageSignatureException Invalid() => new("Rapor paketi imzası geçersiz. Paketi kaynağından yeniden indirin.", "invalid-signature");

    /// <summary>
    /// The signed bytes are the entry digests in ordinal name order, so writer and reader hash the
    /// same text whatever order the ZIP lists its entries in.
    /// </summary>
    private static byte[] Payload(Dictionary<string, byte[]> digests) =>
        JsonSerializer.SerializeToUtf8Bytes(new SortedDictionary<string, byte[]>(digests, StringComparer.Ordinal), Json);

    /// <summary>Signs the entry digests with the configured RSA key and returns the imza.json bytes.</summary>
    internal byte[] Sign(Dictionary<string, byte[]> digests, Action<string>? identify)
    {
        if (string.IsNullOrWhiteSpace(privateKeyPath)) throw new ReportPackageSigningUnavailableException();
        using var key = RSA.Create();
        try { key.ImportFromPem(File.ReadAllText(privateKeyPath)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or CryptographicException)
        { throw new ReportPackageSigningUnavailableException(); }
        var id = KeyId(key);
        identify?.Invoke(id);
        var signature = JsonSerializer.SerializeToUtf8Bytes(new ReportPackageSignature(1, id,
            key.SignData(Payload(digests), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)), Json);
        // A key too large for the reader's signature limit cannot make a readable package.
        return signature.Length <= MaxSignatureBytes ? signature : throw new ReportPackageSigningUnavailableException();
    }

    /// <summary>
    /// Checks imza.json against the entry digests and returns the signing key id. The key must be
    /// trusted here, either stored in the trust list or configured, and must not be revoked.
    /// </summary>
    internal string Verify(byte[] signature, Dictionary<string, byte[]> digests, ReportPackageTrust? trust, Action<string>? identify)
    {
        ReportPackageSignature? envelope;
        try { envelope = JsonSerializer.Deserialize<ReportPackageSignature>(signature, Json); }
        catch (JsonException) { throw Invalid(); }
        if (envelope is not { Version: 1, Signature: not null } || !ValidId(envelope.KeyId)) throw Invalid();
        identify?.Invoke(envelope.KeyId);
        var stored = trust?.Read(envelope.KeyId) ?? (null, false);
        if (stored.Revoked) throw Revoked(envelope.KeyId);
        var pem = stored.PublicKey ?? ConfiguredKey(envelope.KeyId) ?? throw Invalid();
        using var key = RSA.Create();
        key.ImportFromPem(pem);
        if (!key.VerifyData(Payload(digests), envelope.Signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw Invalid();
        return envelope.KeyId;
    }

}
internal sealed record ReportPackageKey(string KeyId, string Source, string RevokedAt);
