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

}
internal sealed record ReportPackageKey(string KeyId, string Source, string RevokedAt);
