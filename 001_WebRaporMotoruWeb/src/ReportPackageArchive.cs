/*
 * Builds and parses report package ZIP archives. Each package holds a JSON manifest with the query
 * definitions, one XML file per report, optional JSON sections for themes, acceptance, dataset
 * library, chain acceptance and component library, and an optional imza.json entry. Write
 * validates, serializes and size-checks each section, then picks the manifest version from the
 * highest section present. When given a signer, Write hashes every entry with SHA-256 and appends
 * the signature last. ReadAsync loads the upload into memory and caps entry counts and sizes,
 * checks the signature over the same digests when asked, matches the manifest version against the
 * entries present, parses each section and rejects any entry it did not account for.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WebRaporMotoru.Web;

/// <summary>
/// The class holds no state; both methods share only the constants, entry names and serializer
/// settings below, so changing a limit or path affects writing and reading alike.
/// </summary>
internal static class ReportPackageArchive
{
    /// <summary>
    /// ReadAsync allows at most MaxReports + 7 entries: the manifest, the five optional JSON
    /// sections and imza.json.
    /// </summary>
    public const int MaxReports = 20;
    public const int MaxQueries = 64;

    /// <summary>
    /// Caps the whole ZIP on write and read, and is also the per-entry limit for report XML files
    /// and for unrecognized entries hashed during verification.
    /// </summary>
    public const int MaxZipBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Limit on the sum of uncompressed sizes; on read it is checked from declared lengths before
    /// any entry is opened.
    /// </summary>
    private const int MaxExpandedBytes = 32 * 1024 * 1024;
    private const int MaxManifestBytes = 4 * 1024 * 1024;
    private const int MaxThemesBytes = 4 * 1024 * 1024;
    private const int MaxAcceptanceBytes = 12 * 1024 * 1024;
    private const int MaxLibraryBytes = 4 * 1024 * 1024;
    private const string ThemesPath = "temalar.json";
    private const string AcceptancePath = "kabul.json";
    private const string ChainAcceptancePath = "zincir-kabul.json";
    private const int MaxChainAcceptanceBytes = 4 * 1024 * 1024;
    internal const string LibraryPath = "veri-setleri.json";
    private const string ComponentsPath = "bilesen-kitapligi.json";
    private const int MaxComponentsBytes = 12 * 1024 * 1024;
    /// <summary>
    /// No byte-order mark is written, and the second flag makes decoding throw on invalid UTF-8, so
    /// a malformed report entry fails instead of being patched.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names; disallowing unmapped members
    /// makes any unknown JSON property throw on deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };

    /// <summary>
    /// Entries are numbered from one, so index 0 maps to reports/1.rapor.xml; ReadAsync looks
    /// reports up by the same mapping.
    /// </summary>
    private static string ReportPath(int index) => $"reports/{index + 1}.rapor.xml";

    /// <summary>
    /// All sections are validated and size-checked before the archive is opened, so a rejected
    /// package throws without producing output; identify is only passed on to the signer.
    /// </summary>
    internal static byte[] Write(ReportPackage package, ReportPackageSigning? signing = null,
        Action<string>? identify = null)
    {
        byte[]? themeBytes = package.Themes is null ? null
            : JsonSerializer.SerializeToUtf8Bytes(package.Themes, Json);
        if (themeBytes is not null && themeBytes.Length > MaxThemesBytes)
        {
            throw new InvalidDataException("Tema geçmişi paket sınırını aşıyor.");
        }

        // The result of Validate, not the caller's array, is what gets serialized; ReadAsync runs
        // the same Validate with the report count.
        byte[]? acceptanceBytes = package.Acceptance is null ? null
            : JsonSerializer.SerializeToUtf8Bytes(ReportPackageAcceptance.Validate(package.Acceptance,
                package.Reports.Length), Json);
        if (acceptanceBytes is not null && acceptanceBytes.Length > MaxAcceptanceBytes)
        {
            throw new InvalidDataException("Kabul referansları paket sınırını aşıyor.");
        }

        byte[]? libraryBytes = package.Library is null ? null
            : JsonSerializer.SerializeToUtf8Bytes(ReportPackageDatasets.Validate(package.Library,
                package.Reports, package.Queries), Json);
        if (libraryBytes is not null && libraryBytes.Length > MaxLibraryBytes)
        {
            throw new InvalidDataException("Veri seti geçmişi paket sınırını aşıyor.");
        }

        byte[]? chainBytes = package.ChainAcceptance is null ? null
            : JsonSerializer.SerializeToUtf8Bytes(ReportPackageChain.Validate(
                package.ChainAcceptance, package.Reports), Json);
        // Chain acceptance and components may only be written signed, matching ReadAsync, which
        // accepts versions 5 and 6 only with a signature result.
        if (chainBytes is not null && signing is null)
        {
            throw new InvalidDataException("Zincir kabulü imzalı paket gerektirir.");
        }
        if (chainBytes is not null && chainBytes.Length > MaxChainAcceptanceBytes)
        {
            throw new InvalidDataException("Zincir kabulü paket sınırını aşıyor.");
        }

        byte[]? componentBytes = package.Components is null ? null : JsonSerializer.SerializeToUtf8Bytes(
            ReportComponentPackages.Validate(package.Components, package.Reports), Json);
        if (componentBytes is not null && signing is null)
        {
            throw new InvalidDataException("Bileşen kitaplığı imzalı paket gerektirir.");
        }
        if (componentBytes is not null && componentBytes.Length > MaxComponentsBytes)
        {
            throw new InvalidDataException("Bileşen geçmişi paket sınırını aşıyor.");
        }
        // Reports that reference components need the component section; ReadAsync enforces the
        // same rule.
        if (componentBytes is null && package.Reports.Any(report => report.Components.Length > 0))
        {
            throw new InvalidDataException("Bağlı bileşenlerin geçmişi pakette bulunmuyor.");
        }

        // The highest section present decides the version, so themes plus library without
        // acceptance gives 4. Lower sections stay optional at that version, which is how ReadAsync
        // counts expected entries.
        int version = componentBytes is not null ? 6
            : chainBytes is not null ? 5
            : libraryBytes is not null ? 4
            : acceptanceBytes is not null ? 3
            : themeBytes is not null ? 2 : 1;
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new PackageManifest(version,
            package.Reports.Length, package.Queries), Json);
        if (manifest.Length > MaxManifestBytes || package.Queries.Length > MaxQueries)
        {
            throw new InvalidDataException("Sorgu tanımları paket sınırını aşıyor.");
        }

        using var output = new MemoryStream();
        // leaveOpen keeps output usable after the archive is disposed; disposal writes the central
        // directory, so the size check and ToArray must follow this block.
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            Dictionary<string, byte[]>? digests = signing is null ? null :
                new Dictionary<string, byte[]>(StringComparer.Ordinal);
            // Starts the uncompressed total with the JSON sections; reports add to it below,
            // against the same limit ReadAsync applies.
            int expanded = manifest.Length + (themeBytes?.Length ?? 0)
                + (acceptanceBytes?.Length ?? 0) + (libraryBytes?.Length ?? 0)
                + (chainBytes?.Length ?? 0) + (componentBytes?.Length ?? 0);
            // Writes one entry and, when signing, records its SHA-256 under the entry name; the
            // signature entry is never hashed.
            void Add(string name, byte[] bytes)
            {
                using var stream = archive.CreateEntry(name).Open();
                stream.Write(bytes);
                if (digests is not null && name != "imza.json")
                {
                    digests.Add(name, SHA256.HashData(bytes));
                }
            }

            Add("manifest.json", manifest);
            if (themeBytes is not null) Add(ThemesPath, themeBytes);
            if (acceptanceBytes is not null) Add(AcceptancePath, acceptanceBytes);
            if (libraryBytes is not null) Add(LibraryPath, libraryBytes);
            if (chainBytes is not null) Add(ChainAcceptancePath, chainBytes);
            if (componentBytes is not null) Add(ComponentsPath, componentBytes);

            for (int i = 0; i < package.Reports.Length; i++)
            {
                var bytes = Utf8.GetBytes(ReportXml.Write(package.Reports[i]));
                expanded += bytes.Length;
                // The per-report check also rejects a single report above the ZIP limit while the
                // running total still fits.
                if (expanded > MaxExpandedBytes || bytes.Length > MaxZipBytes)
                {
                    throw new InvalidDataException("Raporlar paket boyutu sınırını aşıyor.");
                }
                Add(ReportPath(i), bytes);
            }
            // Signing happens only once digests holds every other entry, and the signature is
            // added after them.
            if (digests is not null)
            {
                var signature = signing!.Sign(digests, identify);
                if (expanded + signature.Length > MaxExpandedBytes)
                {
                    throw new InvalidDataException("İmzalı rapor paketi boyut sınırını aşıyor.");
                }
                Add("imza.json", signature);
            }
        }
        // The compressed size is known only after the archive is closed, so this check comes after
        // all entries are written.
        if (output.Length > MaxZipBytes)
        {
            throw new InvalidDataException("ZIP paketi en fazla 16 MiB olabilir.");
        }
        return output.ToArray();
    }

    /// <summary>
    /// With a signer, unsigned packages are rejected and versions 5 and 6 are accepted only if
    /// Verify returns a non-null result. The returned package carries that result and a hex SHA-256
    /// of the whole upload.
    /// </summary>
    internal static async Task<ReportPackage> ReadAsync(IFormFile file, CancellationToken cancellation,
        ReportPackageSigning? signing = null, ReportPackageTrust? trust = null,
        Action<string>? identify = null)
    {
        // ZIP'e dokunmadan önce sınır denetimi gerektiğinden dosya bir kez belleğe
        // alınır.
        if (file.Length < 22)
        {
            // 22 bytes is the smallest ZIP end-of-central-directory record, so a shorter file
            // cannot be an archive.
            throw new InvalidDataException("Dosya geçerli bir ZIP paketi değil.");
        }
        if (file.Length > MaxZipBytes)
        {
            throw new InvalidDataException("ZIP paketi en fazla 16 MiB olabilir.");
        }
        // The cast cannot overflow because the length is already at most 16 MiB; ReadExactlyAsync
        // throws if the stream ends early.
        var bytes = new byte[checked((int)file.Length)];
        await using (var input = file.OpenReadStream())
        {
            await input.ReadExactlyAsync(bytes, cancellation);
        }
        using var content = new MemoryStream(bytes, false);
        using var archive = new ZipArchive(content, ZipArchiveMode.Read);
        var entries = archive.Entries;
        int count = entries.Count;
        // At least the manifest and one report are needed; the exact count is checked again once
        // the manifest gives the report count.
        if (count < 2 || count > MaxReports + 7)
        {
            throw new InvalidDataException("ZIP içeriği paket sınırını aşıyor.");
        }
        // Declared lengths are summed as decimal so large values cannot overflow; ReadSafeAsync
        // later confirms each entry holds exactly its declared size.
        if (entries.Sum(entry => (decimal)entry.Length) > MaxExpandedBytes)
        {
            throw new InvalidDataException("ZIP içeriği paket sınırını aşıyor.");
        }

        var byName = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Names compare ordinally, so names differing only in case stay distinct and only
            // exact repeats are rejected.
            if (!byName.TryAdd(entry.FullName, entry))
            {
                throw new InvalidDataException("ZIP içinde yinelenen dosya adı var.");
            }
        }

        Dictionary<string, byte[]>? verified = null;
        // Requires the entry to exist with a declared length in 1..limit, then returns bytes
        // cached during verification, so parsed content is the content that was hashed. Otherwise
        // it reads exactly the declared length and requires end of stream, rejecting entries that
        // expand beyond their stated size.
        async Task<byte[]> ReadSafeAsync(string name, int limit)
        {
            if (!byName.TryGetValue(name, out var entry) || entry.Length < 1 || entry.Length > limit)
            {
                throw new InvalidDataException($"Pakette '{name}' dosyası eksik veya boyutu geçersiz.");
            }
            if (verified?.TryGetValue(name, out var cached) ?? false)
            {
                return cached;
            }
            var entryBytes = new byte[(int)entry.Length];
            using var stream = entry.Open();
            await stream.ReadExactlyAsync(entryBytes, cancellation);
            if (stream.ReadByte() >= 0)
            {
                throw new InvalidDataException("ZIP dosya boyutu bildirilen değerle uyuşmuyor.");
            }
            return entryBytes;
        }

        // İmzalı paketin kendisi, imzalandığı içeriğin resmi parçası değildir.
        bool hasSignature = byName.ContainsKey("imza.json");
        string? signatureResult = null;
        if (signing is not null)
        {
            if (!hasSignature)
            {
                throw new ReportPackageSignatureException(
                    "İmzasız rapor paketi. Paketi imzalı olarak yeniden dışa aktarın.",
                    "missing-signature");
            }
            var signatureEntry = byName["imza.json"];
            // Checked here so an oversized signature gets a signature error code rather than the
            // generic entry message from ReadSafeAsync.
            if (signatureEntry.Length is < 1 or > 2048)
            {
                throw new ReportPackageSignatureException(
                    "Rapor paketi imzası geçersiz. Paketi kaynağından yeniden indirin.",
                    "invalid-signature");
            }
            byte[] signature = await ReadSafeAsync("imza.json", 2048);
            var digests = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            var contentsByName = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            // Every other entry is read and hashed, including names that later prove not to
            // belong; the bytes are kept for reuse.
            foreach (var name in byName.Keys.Where(name => name != "imza.json"))
            {
                // Known sections use their own limits; report files and any other name fall back
                // to the ZIP limit.
                int limit = name switch
                {
                    "manifest.json" => MaxManifestBytes,
                    ThemesPath => MaxThemesBytes,
                    AcceptancePath => MaxAcceptanceBytes,
                    ChainAcceptancePath => MaxChainAcceptanceBytes,
                    LibraryPath => MaxLibraryBytes,
                    ComponentsPath => MaxComponentsBytes,
                    _ => MaxZipBytes,
                };
                var contents = await ReadSafeAsync(name, limit);
                contentsByName.Add(name, contents);
                digests.Add(name, SHA256.HashData(contents));
            }
            signatureResult = signing.Verify(signature, digests, trust, identify);
            // Set only after Verify returns, so later reads reuse the verified bytes instead of
            // decompressing again.
            verified = contentsByName;
        }

        var manifestBytes = await ReadSafeAsync("manifest.json", MaxManifestBytes);
        var manifest = JsonSerializer.Deserialize<PackageManifest>(manifestBytes, Json);
        bool hasThemes = byName.ContainsKey(ThemesPath);
        bool hasAcceptance = byName.ContainsKey(AcceptancePath);
        bool hasLibrary = byName.ContainsKey(LibraryPath);
        bool hasChainAcceptance = byName.ContainsKey(ChainAcceptancePath);
        // Counts the non-report entries each version needs: version 1 has only the manifest, and
        // versions 2 to 6 each add one required section (themes, acceptance, library, chain
        // acceptance, components), with lower sections optional. Zero marks an unknown version or
        // an unverified 5 or 6. Example: version 4 with themes, no acceptance, 3 reports, unsigned
        // gives 2+1+0 = 3, so exactly 6 entries.
        int expectedWithoutReports = manifest?.Version switch
        {
            1 => 1,
            2 => 2,
            3 => 2 + (hasThemes ? 1 : 0),
            4 => 2 + (hasThemes ? 1 : 0) + (hasAcceptance ? 1 : 0),
            5 when signatureResult is not null => 2 + (hasThemes ? 1 : 0)
                + (hasAcceptance ? 1 : 0) + (hasLibrary ? 1 : 0),
            6 when signatureResult is not null => 2 + (hasThemes ? 1 : 0)
                + (hasAcceptance ? 1 : 0) + (hasLibrary ? 1 : 0)
                + (hasChainAcceptance ? 1 : 0),
            _ => 0,
        };
        // The entry count must match exactly; together with the final set comparison this excludes
        // sections the version does not allow.
        if (manifest is null || expectedWithoutReports == 0
            || manifest.ReportCount is < 1 or > MaxReports
            || manifest.ReportCount + expectedWithoutReports + (hasSignature ? 1 : 0)
                != entries.Count
            || manifest.Queries is null || manifest.Queries.Length > MaxQueries)
        {
            throw new InvalidDataException("Rapor paketi manifesti geçersiz veya sürümü desteklenmiyor.");
        }

        var reports = new ReportDefinition[manifest.ReportCount];
        for (int i = 0; i < reports.Length; i++)
        {
            // A missing report number fails in ReadSafeAsync; the text is decoded strictly before
            // ReportXml.Read.
            var reportBytes = await ReadSafeAsync(ReportPath(i), MaxZipBytes);
            reports[i] = ReportXml.Read(Utf8.GetString(reportBytes));
        }

        PackageDatasetLibrary? library = null;
        // Version 4 requires the library, while 5 and 6 read it only if present; without one, no
        // data source may reference a shared dataset.
        if (manifest.Version == 4 || (manifest.Version is 5 or 6 && hasLibrary))
        {
            var libraryBytes = await ReadSafeAsync(LibraryPath, MaxLibraryBytes);
            library = JsonSerializer.Deserialize<PackageDatasetLibrary>(libraryBytes, Json)
                ?? throw new InvalidDataException("Paket veri seti geçmişi eksik.");
        }
        else if (reports.Any(report => report.DataSources.Any(source => source.SharedDataset is not null)))
        {
            throw new InvalidDataException("Raporun paylaşılan veri seti geçmişi pakette yok.");
        }
        // Gathers every query id used by parameter lookups and by library datasets, skipping null
        // datasets.
        var requiredQueries = reports.SelectMany(ReportParameterLookups.QueryReferences)
            .Select(reference => reference.Query)
            .Concat(library?.Datasets?.Where(dataset => dataset is not null)
                .Select(dataset => dataset.QueryId) ?? [])
            .ToHashSet();
        foreach (var query in manifest.Queries)
        {
            // Each manifest query must remove an id still in the set, so duplicates and
            // unreferenced queries fail. It also needs a name of up to 80 characters and 1..100
            // columns whose names are unique ignoring case.
            if (query is null || !requiredQueries.Remove(query.Id)
                || string.IsNullOrWhiteSpace(query.Name) || query.Name.Length > 80
                || query.Columns is null || query.Columns.Length is < 1 or > 100
                || query.Columns.Any(column => column is null
                    || string.IsNullOrWhiteSpace(column.Name) || column.Name.Length > 128
                    || string.IsNullOrWhiteSpace(column.Type) || column.Type.Length > 128)
                || query.Columns.DistinctBy(column => column.Name, StringComparer.OrdinalIgnoreCase).Count()
                != query.Columns.Length)
            {
                throw new InvalidDataException("Pakette geçersiz, yinelenen veya kullanılmayan sorgu kaydı var.");
            }
        }
        // Any id left over was referenced but has no definition in the manifest.
        if (requiredQueries.Count > 0)
        {
            throw new InvalidDataException("Paket bir raporun sorgu bağımlılığını içermiyor.");
        }

        ChartThemeLibraryPackage? themes = null;
        // Themes are required at version 2 and optional from 3, and are checked against the parsed
        // reports.
        if (manifest.Version == 2
            || (manifest.Version is 3 or 4 or 5 or 6 && hasThemes))
        {
            var themeBytes = await ReadSafeAsync(ThemesPath, MaxThemesBytes);
            themes = JsonSerializer.Deserialize<ChartThemeLibraryPackage>(themeBytes, Json)
                ?? throw new InvalidDataException("Paketteki tema geçmişi eksik.");
            ReportPackageThemes.Validate(reports, themes);
        }

        PackageReportAcceptance[]? acceptance = null;
        // Acceptance is required at version 3 and optional afterwards, validated with the report
        // count as in Write.
        if (manifest.Version == 3 || (manifest.Version is 4 or 5 or 6 && hasAcceptance))
        {
            var acceptanceBytes = await ReadSafeAsync(AcceptancePath, MaxAcceptanceBytes);
            acceptance = ReportPackageAcceptance.Validate(
                JsonSerializer.Deserialize<PackageReportAcceptance[]>(acceptanceBytes, Json),
                reports.Length);
        }

        PackageChainAcceptance? chainAcceptance = null;
        // Required at 5 and optional at 6; both versions reach here only with a signature result.
        if (manifest.Version == 5
            || (manifest.Version == 6 && hasChainAcceptance))
        {
            var chainBytes = await ReadSafeAsync(ChainAcceptancePath, MaxChainAcceptanceBytes);
            chainAcceptance = ReportPackageChain.Validate(
                JsonSerializer.Deserialize<PackageChainAcceptance>(chainBytes, Json), reports);
        }

        PackageComponentLibrary? components = null;
        if (manifest.Version == 6)
        {
            var componentBytes = await ReadSafeAsync(ComponentsPath, MaxComponentsBytes);
            components = ReportComponentPackages.Validate(
                JsonSerializer.Deserialize<PackageComponentLibrary>(componentBytes, Json), reports);
        }
        // Runs after version handling, so a pre-6 package whose reports use components is rejected
        // here.
        if (components is null && reports.Any(report => report.Components.Length > 0))
        {
            throw new InvalidDataException("Bağlı bileşenlerin geçmişi pakette bulunmuyor.");
        }

        // The library is validated last because it needs both the parsed reports and the manifest
        // queries.
        if (library is not null)
        {
            ReportPackageDatasets.Validate(library, reports, manifest.Queries);
        }

        // Builds the exact set of names the parsed package accounts for; any extra entry, even one
        // hashed during verification, fails the comparison.
        var expectedEntries = Enumerable.Range(0, reports.Length).Select(ReportPath)
            .Append("manifest.json").ToHashSet(StringComparer.Ordinal);
        if (themes is not null) expectedEntries.Add(ThemesPath);
        if (acceptance is not null) expectedEntries.Add(AcceptancePath);
        if (library is not null) expectedEntries.Add(LibraryPath);
        if (chainAcceptance is not null) expectedEntries.Add(ChainAcceptancePath);
        if (components is not null) expectedEntries.Add(ComponentsPath);
        if (hasSignature) expectedEntries.Add("imza.json");
        if (!expectedEntries.SetEquals(byName.Keys))
        {
            throw new InvalidDataException("Rapora ait olmayan paket dosyası bulundu.");
        }

        // The hash covers the raw uploaded bytes, not the parsed content.
        return new ReportPackage(reports, manifest.Queries, themes, acceptance,
            signatureResult, library, Convert.ToHexString(SHA256.HashData(bytes)),
            chainAcceptance, components);
    }
}
