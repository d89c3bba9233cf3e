/*
 * Decides whether new report runs may start under an office license. When configuration requires a
 * license, the constructor reads the signed file once, verifies its RSA signature and installation
 * id, and keeps the payload. A failed check is logged and leaves no payload. CanStart and Status
 * compare that payload with the injected clock on each call, and VerifyCandidate runs the same
 * Read path against the system clock.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WebRaporMotoru.Web;

internal sealed record OfficeLicensedRun;

internal sealed record OfficeLicenseStatus(
 string State,
 string? Edition,
 DateTimeOffset? ExpiresAt);

internal sealed class OfficeLicense
{
 readonly TimeProvider _clock;
 readonly bool _required;
 readonly LicensePayload? _license;

 public OfficeLicense(IConfiguration configuration, TimeProvider clock, ILogger<OfficeLicense> log)
 {
  _clock = clock;
  _required = configuration.GetValue("OfficePilot:LicenseRequired", false);
  if (!_required) return;
  try
  {
   // All three settings must be present and the id a non-empty GUID; otherwise the thrown error
   // lands in the catch below like any file or signature failure.
   if (!Guid.TryParse(configuration["OfficePilot:InstallationId"], out var id) || id == Guid.Empty
    || configuration["OfficePilot:LicensePath"] is not { Length: > 0 } path
    || configuration["OfficePilot:LicensePublicKeyPath"] is not { Length: > 0 } publicKeyPath)
     throw new InvalidDataException("Lisans yapılandırması eksik.");
   _license = Read(path, publicKeyPath, id);
  }
  catch(Exception ex) when(ex is IOException or InvalidDataException or UnauthorizedAccessException
   or FormatException or ArgumentException or JsonException or CryptographicException)
  {
   log.LogWarning("Ofis lisansı doğrulanamadı ({ErrorType}).", ex.GetType().Name);
  }
 }

 /// <summary>
 /// Expiry is strict: a license expiring at 12:00 UTC allows starts until just before 12:00 and
 /// denies them at 12:00 exactly.
 /// </summary>
 public bool CanStart => !_required || _license is not null && _license.ExpiresAt > _clock.GetUtcNow();

 /// <summary>
 /// Not required gives pilot, required but unread gives invalid, and read but past expiry gives
 /// expired.
 /// </summary>
 public OfficeLicenseStatus Status => new(!_required ? "pilot"
  : _license is null ? "invalid" : CanStart ? "active" : "expired",
  _license?.Edition, _license?.ExpiresAt);

 public static IResult NewRunDenied() => Results.Problem(
  title: "Ofis lisansı geçersiz veya süresi dolmuş. Yeni rapor çalışması başlatılamaz.",
  statusCode: StatusCodes.Status403Forbidden);

 internal static int VerifyCandidate(string path, string publicKey, string installationId)
 {
  try
  {
   if (!Guid.TryParse(installationId, out var id) || id == Guid.Empty)
    throw new InvalidDataException("Kurulum kimliği geçersiz.");
   var license = Read(path, publicKey, id);
   // Uses the system clock, not the injected one, and treats a license expiring exactly now as
   // expired.
   if (license.ExpiresAt <= TimeProvider.System.GetUtcNow()) throw new InvalidDataException("Yeni lisansın süresi dolmuş.");
   Console.WriteLine("Lisans doğrulandı.");
   return 0;
  }
  catch(Exception ex) when(ex is IOException or InvalidDataException or UnauthorizedAccessException
   or FormatException or ArgumentException or JsonException or CryptographicException)
  {
   Console.Error.WriteLine("Lisans doğrulanamadı.");
   return 1;
  }
 }

 static LicensePayload Read(string path, string publicKey, Guid id)
 {
  var envelope = JsonSerializer.Deserialize<LicenseEnvelope>(ReadLimited(path), JsonSerializerOptions.Web);
  if (envelope is not { Payload.Length: > 0, Signature.Length: > 0 })
   throw new InvalidDataException("Lisans belgesi geçersiz.");
  var payload = Convert.FromBase64String(envelope.Payload);
  var signature = Convert.FromBase64String(envelope.Signature);
  using var rsa = RSA.Create();
  rsa.ImportFromPem(Encoding.UTF8.GetString(ReadLimited(publicKey)));
  // The signature covers the raw payload bytes, so the payload JSON is parsed only after it
  // verifies; keys under 2048 bits are refused even when the signature matches.
  if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256,
   RSASignaturePadding.Pkcs1)) throw new InvalidDataException("Lisans imzası geçersiz.");
  var license = JsonSerializer.Deserialize<LicensePayload>(payload, JsonSerializerOptions.Web);
  // Requires version 1, an office or trial edition, this installation's id, and an expiry with a
  // zero UTC offset.
  if (license is not { Version: 1, Edition: "office" or "trial" }
   || license.InstallationId != id || license.ExpiresAt == default || license.ExpiresAt.Offset != TimeSpan.Zero)
   throw new InvalidDataException("Lisans bu kuruluma ait değil veya geçersiz.");
  return license;
 }

 static byte[] ReadLimited(string path)
 {
  using var stream = File.OpenRead(path);
  // Length is checked before allocation, so an empty file or one over 8192 bytes is never read
  // into memory.
  if (stream.Length is <= 0 or > 8192) throw new InvalidDataException("Lisans dosyası boyutu geçersiz.");
  var bytes = new byte[stream.Length];
  stream.ReadExactly(bytes);
  return bytes;
 }

 sealed record LicenseEnvelope(string Payload, string Signature);
 sealed record LicensePayload(int Version, Guid InstallationId, string Edition, DateTimeOffset ExpiresAt);
}
