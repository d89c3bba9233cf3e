/*
 * Exports a report as PDF with optional document info and password protection. RenderAsync checks
 * the tools, the profile conflict, the info fields and the passwords before rendering through
 * ReportPdfRenderer. It writes the PDF into a fresh temporary directory and runs a Java worker
 * that writes the output file, which is read back before the directory is deleted. ProcessAsync
 * sends the worker seven length-prefixed UTF-8 fields over stdin: five info fields, then the owner
 * and user passwords, then two permission bytes. ReportPdfExportTools finds the Java executable
 * and the three jars.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace WebRaporMotoru;

/// <summary>PDF belge bilgisi alanları; her biri en çok 4096 UTF-8 bayt olabilir.</summary>
/// <param name="Title">Verilmezse rapor başlığı kullanılır.</param>
public sealed record ReportPdfDocumentInfo(
    string? Title = null,
    string? Author = null,
    string? Subject = null,
    string? Keywords = null,
    string? Creator = null);

/// <summary>
/// PDF sahibi ve açma parolaları ile yazdırma ve kopyalama izinleri.
/// </summary>
public sealed class ReportPdfProtection
{
    /// <summary>
    /// Both permissions default to allowed; the worker gets a 0 byte only when one is set to false.
    /// </summary>
    public bool AllowPrint { get; init; } = true;
    public bool AllowCopy { get; init; } = true;
    public string? OwnerPassword { get; init; }
    public string? UserPassword { get; init; }
}

/// <summary>
/// Belge bilgisi ve parola korumasını ekleyen Java ve PDFBox araçlarının yolları.
/// </summary>
public sealed record ReportPdfExportTools(string JavaPath, string WorkerJar, string PdfBoxJar, string XmpBoxJar)
{
    /// <summary>Araçları ayarlardan, yoksa uygulama dizininden alır; Java'yı JAVA_HOME veya PATH üzerinden bulur.</summary>
    public static ReportPdfExportTools Resolve(Func<string, string?> setting)
    {
        var toolDirectory = Path.Combine(AppContext.BaseDirectory, "pdf-export");
        var executable = OperatingSystem.IsWindows() ? "java.exe" : "java";
        var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
        // A java executable under JAVA_HOME/bin is preferred when that file exists.
        var javaPath = javaHome == null ? null : Path.Combine(javaHome, "bin", executable);
        if (javaPath == null || !File.Exists(javaPath))
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            // Otherwise the first PATH entry that holds the executable is used, with surrounding
            // quotes trimmed; if there is none, the path stays null.
            javaPath = path?.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Select(path => Path.Combine(path.Trim('"'), executable))
                .FirstOrDefault(File.Exists);
        }
        // Each non-null setting overrides the detected or default path.
        return new(
            setting("JavaPath") ?? javaPath,
            setting("WorkerJar") ?? Path.Combine(toolDirectory, "archive-worker.jar"),
            setting("PdfBoxJar") ?? Path.Combine(toolDirectory, "pdfbox-app.jar"),
            setting("XmpBoxJar") ?? Path.Combine(toolDirectory, "xmpbox.jar"));
    }

    /// <summary>
    /// All four files must exist; File.Exists returns false for a null JavaPath.
    /// </summary>
    public bool Available => new[] { JavaPath, WorkerJar, PdfBoxJar, XmpBoxJar }.All(File.Exists);
}

/// <summary>Raporu PDF olarak üretir ve varsa belge bilgisi ile parola korumasını ekler.</summary>
public static class ReportPdfExport
{
    public static async Task<byte[]> RenderAsync(
        ReportDefinition report,
        ReportDataContext data,
        ReportPdfExportTools tools,
        ReportPdfDocumentInfo? info = null,
        ReportPdfProtection? protection = null,
        string? outputProfileId = null,
        CancellationToken cancellation = default)
    {
        const string WorkerError = "PDF belge bilgileri veya parola koruması uygulanamadı.";
        if (!tools.Available) throw new InvalidDataException("PDF dışa aktarma araçları kurulu değil.");
        // PDF/A arşiv profili parola veya erişim kısıtlamalarıyla birleştirilmez.
        if (protection != null &&
            ReportOutputProfiles.Resolve(report, outputProfileId)?.ArchivePdf != null)
            throw new InvalidDataException("PDF/A arşiv profili parola veya erişim kısıtlaması kullanamaz.");

        // The worker reads fields in this order; the title falls back to the report title.
        string?[] metadata = [info?.Title ?? report.Title, info?.Author, info?.Subject, info?.Keywords, info?.Creator];
        foreach (var value in metadata.Where(value => value != null))
        {
            // The limit counts bytes, not characters: 2000 two-byte characters (4000 bytes) pass,
            // while 2100 (4200 bytes) fail.
            if (Encoding.UTF8.GetByteCount(value!) > 4096)
                throw new InvalidDataException("PDF belge bilgisi 4096 UTF-8 baytını aşıyor.");
            // XMP ve belge sözlüğü aynı değeri kullandığından XML'de geçersiz denetim karakterleri kabul edilemez.
            try { XmlConvert.VerifyXmlChars(value!); }
            catch (XmlException) { throw new InvalidDataException("PDF belge bilgisinde geçersiz karakter var."); }
        }

        // Without protection, both passwords are sent as empty strings.
        var owner = protection?.OwnerPassword ?? "";
        var user = protection?.UserPassword ?? "";
        // The owner password needs 1–32 characters and the user password 0–32. Every character
        // must be printable ASCII from space to tilde, and the two must differ, so owner "abc"
        // with user "abc" is rejected.
        if (protection != null && (owner.Length is < 1 or > 32 || user.Length > 32 ||
            (owner + user).Any(character => character is < ' ' or > '~') || owner == user))
            throw new InvalidDataException("PDF sahibi parolası zorunlu ve açma parolasından farklı olmalı. Parolalar en çok 32 ASCII karakter içerebilir.");

        var rendered = await ReportPdfRenderer.RenderAsync(report, cancellation, data, outputProfileId).ConfigureAwait(false);
        // Each call gets its own directory, and the finally block deletes it recursively even when
        // the export fails.
        var directory = Directory.CreateTempSubdirectory("rapor-pdf-aktarim-");
        try
        {
            var source = Path.Combine(directory.FullName, "rapor.pdf");
            var target = Path.Combine(directory.FullName, "cikti.pdf");
            await File.WriteAllBytesAsync(source, rendered.Pdf, cancellation).ConfigureAwait(false);
            await ProcessAsync(tools, source, target, [.. metadata, owner, user], protection, cancellation).ConfigureAwait(false);
            // A missing or empty output counts as a worker failure even after a zero exit code.
            if (!File.Exists(target) || new FileInfo(target).Length == 0) throw new InvalidDataException(WorkerError);
            return await File.ReadAllBytesAsync(target, cancellation).ConfigureAwait(false);
        }
        finally { directory.Delete(true); }
    }

    private static async Task ProcessAsync(ReportPdfExportTools tools, string source, string target,
        string[] fields, ReportPdfProtection? protection, CancellationToken cancellation)
    {
        const string WorkerError = "PDF belge bilgileri veya parola koruması uygulanamadı.";
        // The linked source adds a 35-second limit on top of the caller's cancellation.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(35));
        var token = timeout.Token;
        var start = new ProcessStartInfo(tools.JavaPath)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        var libraryPath = string.Join(Path.PathSeparator, tools.WorkerJar, tools.PdfBoxJar, tools.XmpBoxJar);
        // Stops the child from inheriting these variables from this process's environment.
        start.Environment.Remove("WRM_PDF_OWNER_PASSWORD");
        start.Environment.Remove("WRM_PDF_USER_PASSWORD");
        foreach (var argument in new[] { "-Djava.awt.headless=true", "-cp", libraryPath, "PdfExport", source, target })
            start.ArgumentList.Add(argument);
        using var worker = new Process { StartInfo = start };
        try { worker.Start(); }
        catch (Win32Exception) { throw new InvalidDataException(WorkerError); }
        // Stdout and stderr are drained and discarded so the worker cannot stall on a full pipe.
        var output = worker.StandardOutput.BaseStream.CopyToAsync(Stream.Null, token);
        var errors = worker.StandardError.BaseStream.CopyToAsync(Stream.Null, token);
        try
        {
            var input = worker.StandardInput.BaseStream;
            var length = new byte[4];
            // Each field is framed as a 4-byte big-endian length followed by its bytes; a null
            // field becomes length 0. For example, "Rapor" is sent as 00 00 00 05 and then five
            // bytes.
            foreach (var value in fields)
            {
                var bytes = Encoding.UTF8.GetBytes(value ?? "");
                try
                {
                    BinaryPrimitives.WriteInt32BigEndian(length, bytes.Length);
                    await input.WriteAsync(length, token).ConfigureAwait(false);
                    await input.WriteAsync(bytes, token).ConfigureAwait(false);
                }
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }
            await input.WriteAsync(new byte[] {
                (byte)(protection?.AllowPrint is false ? 0 : 1),
                (byte)(protection?.AllowCopy is false ? 0 : 1) }, token).ConfigureAwait(false);
            // Closing stdin marks the end of the input.
            worker.StandardInput.Close();
            await worker.WaitForExitAsync(token).ConfigureAwait(false);
            await Task.WhenAll(output, errors).ConfigureAwait(false);
            if (worker.ExitCode != 0) throw new InvalidDataException(WorkerError);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        { throw new InvalidDataException("PDF dışa aktarma aracı zamanında yanıt vermedi."); }
        catch (IOException) { throw new InvalidDataException(WorkerError); }
        finally
        {
            // On every path where the worker is still running, its whole process tree is killed.
            // The wait takes no token so it cannot be cancelled.
            if (!worker.HasExited)
            {
                worker.Kill(true);
                await worker.WaitForExitAsync().ConfigureAwait(false);
            }
        }
    }
}
