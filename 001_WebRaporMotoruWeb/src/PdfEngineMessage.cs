/*
 * Turns a Playwright failure into one of three fixed Turkish messages by searching the exception
 * text for known phrases. If no phrase matches, it returns the caller's fallback text.
 */
using Microsoft.Playwright;

namespace WebRaporMotoru.Web;

/// <summary>PDF motoru çalışma zamanının nedeni çözülemeyen başarısızlığı kullanıcıya tanılanan nedenli iletiye çevirir.</summary>
internal static class PdfEngineMessage
{
    internal const string MissingBrowser = "Chromium kurulu değil. 'dotnet WebRaporMotoru.Web.dll install-chromium' komutunu "
        + "çalıştırıp işlemi yeniden deneyin (başlatıcıyı kullanıyorsanız yeniden başlatın).";

    internal const string MissingLibraries = "Chromium'un gerektirdiği sistem kütüphaneleri eksik. "
        + "'dotnet WebRaporMotoru.Web.dll install-chromium-deps' komutunu yönetici yetkisiyle çalıştırın.";

    internal const string MissingSandbox = "Chromium'un güvenlik kutusu (sandbox) bu sistemde başlatılamıyor. "
        + "Uygulamayı root olarak ya da Docker konteynerinde çalıştırmayın; Ubuntu 23.10+ için KULLANIM.md'deki "
        + "Sorun giderme bölümüne bakın.";

    /// <summary>
    /// Checks run in order and the first match wins: missing executable (case-sensitive), then
    /// missing dependencies, then either sandbox phrase (both case-insensitive). For example, a
    /// message containing both "Executable doesn't exist" and "missing dependencies" yields
    /// MissingBrowser.
    /// </summary>
    internal static string For(PlaywrightException failure, string fallback)
    {
        if (failure.Message.Contains("Executable doesn't exist", StringComparison.Ordinal))
        {
            return MissingBrowser;
        }

        if (failure.Message.Contains("missing dependencies", StringComparison.OrdinalIgnoreCase))
        {
            return MissingLibraries;
        }

        return failure.Message.Contains("No usable sandbox", StringComparison.OrdinalIgnoreCase)
            || failure.Message.Contains("without --no-sandbox", StringComparison.OrdinalIgnoreCase)
            ? MissingSandbox
            : fallback;
    }
}
