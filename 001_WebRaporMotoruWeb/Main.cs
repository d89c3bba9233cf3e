using WebRaporMotoru.Web;

// The service's start. The verbs below are the ones the code itself names: PdfEngineMessage tells
// users to run install-chromium and install-chromium-deps, and verify-license checks a new licence
// file (OfficeLicense.VerifyCandidate) before an installer swaps it in.
switch (args)
{
    case ["install-chromium", ..]:
        return Microsoft.Playwright.Program.Main(["install", "chromium"]);
    case ["install-chromium-deps", ..]:
        return Microsoft.Playwright.Program.Main(["install-deps", "chromium"]);
    case ["verify-license", var licensePath, var publicKeyPath, var installationId]:
        return OfficeLicense.VerifyCandidate(licensePath, publicKeyPath, installationId);
    case ["verify-license", ..]:
        Console.Error.WriteLine("Kullanım: verify-license <lisans dosyası> <genel anahtar PEM> <kurulum kimliği>");
        return 1;
}
ConnectionApplication.Build(args).Run();
return 0;
