/*
 * Holds a package signature (version, key id and signature bytes) and two exceptions. One carries
 * a reason code that defaults to "invalid-signature"; the other reports a signing key that is not
 * configured or could not be read.
 */
namespace WebRaporMotoru.Web;

internal sealed record ReportPackageSignature(
    int Version,
    string KeyId,
    byte[] Signature);

internal sealed class ReportPackageSignatureException : Exception
{
    public ReportPackageSignatureException(string message, string reason = "invalid-signature")
        : base(message) => Reason = reason;

    internal string Reason { get; }
}

internal sealed class ReportPackageSigningUnavailableException : Exception
{
    public ReportPackageSigningUnavailableException()
        : base("Rapor paketi için imza anahtarı yapılandırılmamış veya okunamadı.")
    {
    }
}
