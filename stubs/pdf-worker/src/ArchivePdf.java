// Stand-in for the ArchivePdf class of the PDF/A archive worker jar (ReportPdfArchive:WorkerJar) that
// 001_WebRaporMotoruWeb/src/ReportPdfArchive.cs runs as
//   java -Djava.awt.headless=true -cp <worker.jar>:<pdfbox.jar>:<xmpbox.jar> ArchivePdf <verb> ...
// Verbs, arguments and the single stdout line each one prints (read off ReportPdfArchive.cs):
//   inspect <pkcs12> <trust-root>                       stdin: password   -> "<sha256> <notAfter>"
//   normalize <src> <dst> <icc-profile> <title>                           -> (nothing)
//   sign <src> <dst> <pkcs12> <trust-root> <sha256> [bt|blt <tsa.properties>]
//        [blta <tsa.properties> <tsa-sha256|"">]        stdin: password
//        -> B: nothing; B-T/B-LT: "<timestampAt> <tsa-sha256>"; B-LTA: those two + the six stamp fields
//   probe-tsa <tsa.properties>  -> "<checkedAt> <tsa-sha256> <notAfter> <root-sha256> <root-base64>"
//   trust-tsa <tsa.properties>  -> "<root-base64>"
//   renew <src> <dst> <tsa.properties> <document-root> <signer-sha256> <tsa-sha256|""> <history.pem>
//        -> six stamp fields "<at> <tsa-sha256> <notAfter> <root-sha256> <iteration> <root-base64>"
// tsa.properties: tsa.url (RFC 3161 over HTTP), tsa.root (Base64 DER of the TSA trust root, so the
// SHA-256 pin of the file covers it), optional tsa.policy (OID) and crl.<name> (extra CRL URLs, tried
// after a certificate's own distribution points). Revocation data are CRLs, kept in the DSS.
// Exit codes: 0 success, 1 failure, 2 usage; stderr names the failure (e.g. TSA_UNAVAILABLE).

import java.io.ByteArrayInputStream;
import java.io.ByteArrayOutputStream;
import java.io.File;
import java.io.FileInputStream;
import java.io.InputStream;
import java.io.OutputStream;
import java.io.StringReader;
import java.math.BigInteger;
import java.net.HttpURLConnection;
import java.net.URL;
import java.net.URLConnection;
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.Path;
import java.security.KeyStore;
import java.security.MessageDigest;
import java.security.PrivateKey;
import java.security.SecureRandom;
import java.security.cert.CertPathBuilder;
import java.security.cert.CertStore;
import java.security.cert.Certificate;
import java.security.cert.CertificateFactory;
import java.security.cert.CollectionCertStoreParameters;
import java.security.cert.PKIXBuilderParameters;
import java.security.cert.PKIXCertPathBuilderResult;
import java.security.cert.TrustAnchor;
import java.security.cert.X509CRL;
import java.security.cert.X509CRLEntry;
import java.security.cert.X509CertSelector;
import java.security.cert.X509Certificate;
import java.util.ArrayList;
import java.util.Arrays;
import java.util.Base64;
import java.util.Calendar;
import java.util.Collection;
import java.util.Date;
import java.util.HashSet;
import java.util.HexFormat;
import java.util.LinkedHashSet;
import java.util.List;
import java.util.Properties;
import java.util.Set;
import org.apache.pdfbox.cos.COSArray;
import org.apache.pdfbox.cos.COSDictionary;
import org.apache.pdfbox.cos.COSName;
import org.apache.pdfbox.cos.COSStream;
import org.apache.pdfbox.pdmodel.PDDocument;
import org.apache.pdfbox.pdmodel.PDDocumentCatalog;
import org.apache.pdfbox.pdmodel.graphics.color.PDOutputIntent;
import org.apache.pdfbox.pdmodel.interactive.digitalsignature.ExternalSigningSupport;
import org.apache.pdfbox.pdmodel.interactive.digitalsignature.PDSignature;
import org.apache.pdfbox.pdmodel.interactive.digitalsignature.SignatureOptions;
import org.bouncycastle.asn1.ASN1Encoding;
import org.bouncycastle.asn1.ASN1ObjectIdentifier;
import org.bouncycastle.asn1.ASN1Primitive;
import org.bouncycastle.asn1.ASN1IA5String;
import org.bouncycastle.asn1.DERSet;
import org.bouncycastle.asn1.cms.Attribute;
import org.bouncycastle.asn1.cms.AttributeTable;
import org.bouncycastle.asn1.cms.CMSAttributes;
import org.bouncycastle.asn1.cms.ContentInfo;
import org.bouncycastle.asn1.ess.ESSCertIDv2;
import org.bouncycastle.asn1.ess.SigningCertificateV2;
import org.bouncycastle.asn1.nist.NISTObjectIdentifiers;
import org.bouncycastle.asn1.pkcs.PKCSObjectIdentifiers;
import org.bouncycastle.asn1.x500.X500Name;
import org.bouncycastle.asn1.x509.AlgorithmIdentifier;
import org.bouncycastle.asn1.x509.CRLDistPoint;
import org.bouncycastle.asn1.x509.DistributionPoint;
import org.bouncycastle.asn1.x509.DistributionPointName;
import org.bouncycastle.asn1.x509.Extension;
import org.bouncycastle.asn1.x509.GeneralName;
import org.bouncycastle.asn1.x509.GeneralNames;
import org.bouncycastle.asn1.x509.IssuerSerial;
import org.bouncycastle.cert.X509CertificateHolder;
import org.bouncycastle.cert.jcajce.JcaCertStore;
import org.bouncycastle.cert.jcajce.JcaX509CertificateConverter;
import org.bouncycastle.cert.jcajce.JcaX509ExtensionUtils;
import org.bouncycastle.cms.CMSAttributeTableGenerator;
import org.bouncycastle.cms.CMSProcessableByteArray;
import org.bouncycastle.cms.CMSSignedData;
import org.bouncycastle.cms.CMSSignedDataGenerator;
import org.bouncycastle.cms.DefaultSignedAttributeTableGenerator;
import org.bouncycastle.cms.SignerId;
import org.bouncycastle.cms.SignerInformation;
import org.bouncycastle.cms.SignerInformationStore;
import org.bouncycastle.cms.jcajce.JcaSignerInfoGeneratorBuilder;
import org.bouncycastle.cms.jcajce.JcaSimpleSignerInfoVerifierBuilder;
import org.bouncycastle.operator.DigestCalculator;
import org.bouncycastle.operator.jcajce.JcaContentSignerBuilder;
import org.bouncycastle.operator.jcajce.JcaDigestCalculatorProviderBuilder;
import org.bouncycastle.tsp.TSPAlgorithms;
import org.bouncycastle.tsp.TimeStampRequest;
import org.bouncycastle.tsp.TimeStampRequestGenerator;
import org.bouncycastle.tsp.TimeStampResponse;
import org.bouncycastle.tsp.TimeStampToken;

public final class ArchivePdf {
    static final int SIGNATURE_SIZE = 32768;
    static final CertificateFactory X509 = certificateFactory();

    /** A failure with a short code on stderr; the service only sees the non-zero exit. */
    static final class Failure extends Exception {
        final String code;
        Failure(String code, String message) { super(message); this.code = code; }
    }

    record Identity(PrivateKey key, List<X509Certificate> path) {}
    record Tsa(String url, X509Certificate root, String pin, Properties settings) {}
    record Stamp(TimeStampToken token, List<X509Certificate> path) {
        Date at() { return token.getTimeStampInfo().getGenTime(); }
        /** The six archive stamp fields ReportPdfArchive.ParseArchiveStamp reads. */
        String fields(int iteration) throws Exception {
            X509Certificate root = path.get(path.size() - 1);
            return String.join(" ", at().toInstant().toString(), fingerprint(path.get(0)),
                path.get(0).getNotAfter().toInstant().toString(), fingerprint(root),
                Integer.toString(iteration), Base64.getEncoder().encodeToString(root.getEncoded()));
        }
    }

    /** Certificates and CRLs for the DSS; "known" holds what the document already carries. */
    static final class Evidence {
        final Set<X509Certificate> certificates = new LinkedHashSet<>();
        final Set<X509CRL> crls = new LinkedHashSet<>();
        final List<X509Certificate> pool = new ArrayList<>();
        final List<X509CRL> known = new ArrayList<>();
        Properties settings = new Properties();
    }

    public static void main(String[] args) {
        try {
            String result = switch (args.length == 0 ? "" : args[0]) {
                case "inspect" -> inspect(args);
                case "normalize" -> normalize(args);
                case "sign" -> sign(args);
                case "probe-tsa" -> probeTsa(args);
                case "trust-tsa" -> trustTsa(args);
                case "renew" -> renew(args);
                default -> throw new Failure("USAGE", "bilinmeyen işlem");
            };
            if (result != null) System.out.println(result);
            System.exit(0);
        } catch (Failure failure) {
            System.err.println("archiveError=" + failure.code + ": " + failure.getMessage());
            System.exit(failure.code.equals("USAGE") ? 2 : 1);
        } catch (ArrayIndexOutOfBoundsException exception) {
            System.err.println("archiveError=USAGE: eksik bağımsız değişken");
            System.exit(2);
        } catch (Exception exception) {
            System.err.println("archiveError=FAILED: " + exception);
            System.exit(1);
        }
    }

    static String inspect(String[] args) throws Exception {
        Identity identity = identity(args[1], args[2]);
        X509Certificate certificate = identity.path().get(0);
        return fingerprint(certificate) + " " + certificate.getNotAfter().toInstant();
    }

    static String normalize(String[] args) throws Exception {
        try (PDDocument document = PDDocument.load(new File(args[1]))) {
            // PDF/A forbids encryption; the title goes to the information dictionary and the XMP.
            document.setAllSecurityToBeRemoved(true);
            document.getDocumentInformation().setTitle(args[4]);
            if (document.getDocumentInformation().getCreationDate() == null)
                document.getDocumentInformation().setCreationDate(Calendar.getInstance());
            document.getDocumentInformation().setModificationDate(Calendar.getInstance());
            PdfExport.writeMetadata(document, true);
            PDDocumentCatalog catalog = document.getDocumentCatalog();
            catalog.getCOSObject().removeItem(COSName.OUTPUT_INTENTS);
            try (InputStream profile = new FileInputStream(args[3])) {
                String name = new File(args[3]).getName().replaceFirst("\\.[^.]*$", "");
                PDOutputIntent intent = new PDOutputIntent(document, profile);
                intent.setInfo(name);
                intent.setOutputCondition(name);
                intent.setOutputConditionIdentifier(name);
                intent.setRegistryName("http://www.color.org");
                catalog.addOutputIntent(intent);
            }
            document.setVersion(1.7f);
            document.save(new File(args[2]));
        }
        return null;
    }

    static String sign(String[] args) throws Exception {
        Identity identity = identity(args[3], args[4]);
        if (!fingerprint(identity.path().get(0)).equalsIgnoreCase(args[5]))
            throw new Failure("SIGNER_CHANGED", "sertifika parmak izi sabitlenen değerle eşleşmiyor");
        String level = args.length > 6 ? args[6] : "b";
        if (!Set.of("b", "bt", "blt", "blta").contains(level)) throw new Failure("USAGE", "bilinmeyen düzey " + level);
        Tsa tsa = level.equals("b") ? null : tsa(args[7], level.equals("blta") ? args[8] : "");
        Stamp[] signatureStamp = new Stamp[1];
        byte[] pdf = addSignature(Files.readAllBytes(Path.of(args[1])), false,
            content -> cms(content, identity, tsa, signatureStamp));
        String result = null;
        if (tsa != null) result = signatureStamp[0].at().toInstant() + " " + fingerprint(signatureStamp[0].path().get(0));
        if (level.equals("blt") || level.equals("blta")) {
            Evidence evidence = new Evidence();
            evidence.settings = tsa.settings();
            revocation(identity.path(), new Date(), evidence);
            revocation(signatureStamp[0].path(), signatureStamp[0].at(), evidence);
            pdf = addDss(pdf, evidence);
        }
        if (level.equals("blta")) {
            Stamp[] documentStamp = new Stamp[1];
            pdf = addSignature(pdf, true, content -> (documentStamp[0] = stamp(tsa, content)).token().getEncoded(ASN1Encoding.DER));
            result += " " + documentStamp[0].fields(1);
        }
        Files.write(Path.of(args[2]), pdf);
        return result;
    }

    static String probeTsa(String[] args) throws Exception {
        Tsa tsa = tsa(args[1], "");
        byte[] nonce = new byte[32];
        new SecureRandom().nextBytes(nonce);
        Stamp stamp = stamp(tsa, nonce);
        String[] fields = stamp.fields(1).split(" ");
        return String.join(" ", fields[0], fields[1], fields[2], fields[3], fields[5]);
    }

    static String trustTsa(String[] args) throws Exception {
        return Base64.getEncoder().encodeToString(tsa(args[1], "").root().getEncoded());
    }

    static String renew(String[] args) throws Exception {
        byte[] pdf = Files.readAllBytes(Path.of(args[1]));
        Tsa tsa = tsa(args[3], args[6]);
        X509Certificate documentRoot = certificate(Files.readAllBytes(Path.of(args[4])));
        Set<X509Certificate> tsaRoots = new HashSet<>();
        tsaRoots.add(tsa.root());
        byte[] history = Files.readAllBytes(Path.of(args[7]));
        if (new String(history, StandardCharsets.US_ASCII).contains("-----BEGIN"))
            for (Certificate root : X509.generateCertificates(new ByteArrayInputStream(history)))
                tsaRoots.add((X509Certificate) root);
        Evidence evidence = new Evidence();
        evidence.settings = tsa.settings();
        // Every signature and time-stamp already in the document is checked, and its validation data
        // go into the DSS before the new document time-stamp covers them.
        int stamps = verify(pdf, args[5], documentRoot, tsaRoots, evidence);
        pdf = addDss(pdf, evidence);
        Stamp[] documentStamp = new Stamp[1];
        pdf = addSignature(pdf, true, content -> (documentStamp[0] = stamp(tsa, content)).token().getEncoded(ASN1Encoding.DER));
        Files.write(Path.of(args[2]), pdf);
        return documentStamp[0].fields(stamps + 1);
    }

    /** Checks the document's signatures and time-stamps; returns how many document time-stamps it has. */
    static int verify(byte[] pdf, String signerFingerprint, X509Certificate documentRoot,
            Set<X509Certificate> tsaRoots, Evidence evidence) throws Exception {
        int stamps = 0;
        Date firstStamp = null, signedAt = null;
        X509Certificate signer = null;
        List<X509Certificate> signerPool = new ArrayList<>();
        try (PDDocument document = PDDocument.load(pdf)) {
            readDss(document, evidence);
            for (PDSignature signature : document.getSignatureDictionaries()) {
                byte[] contents = signature.getContents(pdf), content = signature.getSignedContent(pdf);
                if ("ETSI.RFC3161".equals(signature.getSubFilter())) {
                    TimeStampToken token = new TimeStampToken(new CMSSignedData(contents));
                    Stamp stamp = checkToken(token, digest(token, content), tsaRoots, evidence.pool);
                    revocation(stamp.path(), stamp.at(), evidence);
                    if (firstStamp == null || stamp.at().before(firstStamp)) firstStamp = stamp.at();
                    stamps++;
                    continue;
                }
                CMSSignedData data = new CMSSignedData(new CMSProcessableByteArray(content), contents);
                SignerInformation info = data.getSignerInfos().getSigners().iterator().next();
                List<X509Certificate> certificates = certificates(data.getCertificates().getMatches(null));
                X509Certificate certificate = match(info.getSID(), certificates);
                if (certificate == null || !info.verify(new JcaSimpleSignerInfoVerifierBuilder().build(certificate)))
                    throw new Failure("SIGNATURE_INVALID", "belge imzası doğrulanamadı");
                Stamp stamp = null;
                if (info.getUnsignedAttributes() != null
                        && info.getUnsignedAttributes().get(PKCSObjectIdentifiers.id_aa_signatureTimeStampToken) != null) {
                    TimeStampToken token = new TimeStampToken(ContentInfo.getInstance(info.getUnsignedAttributes()
                        .get(PKCSObjectIdentifiers.id_aa_signatureTimeStampToken).getAttrValues().getObjectAt(0)));
                    stamp = checkToken(token, digest(token, info.getSignature()), tsaRoots, evidence.pool);
                    revocation(stamp.path(), stamp.at(), evidence);
                }
                if (fingerprint(certificate).equalsIgnoreCase(signerFingerprint)) {
                    signer = certificate;
                    signerPool = certificates;
                    signedAt = stamp == null ? null : stamp.at();
                }
            }
        }
        if (signer == null) throw new Failure("SIGNER_CHANGED", "belgede kayıtlı imzacının imzası yok");
        // The signer chain is judged at the time the signature was first proven to exist.
        Date at = signedAt != null ? signedAt : firstStamp != null ? firstStamp : new Date();
        signerPool.addAll(evidence.pool);
        List<X509Certificate> path;
        try { path = path(signer, signerPool, Set.of(documentRoot), at); }
        catch (java.security.GeneralSecurityException exception) {
            throw new Failure("SIGNER_UNTRUSTED", "imza sertifikası belge köküne bağlanamadı");
        }
        revocation(path, at, evidence);
        return stamps;
    }

    static Identity identity(String store, String trust) throws Exception {
        // The password file comes over stdin as it is; a trailing line break is not part of it.
        String secret = new String(System.in.readAllBytes(), StandardCharsets.UTF_8).replaceAll("[\r\n]+$", "");
        char[] password = secret.toCharArray();
        KeyStore keys = KeyStore.getInstance("PKCS12");
        try (InputStream input = new FileInputStream(store)) { keys.load(input, password); }
        catch (Exception exception) { throw new Failure("IDENTITY", "PKCS#12 dosyası açılamadı: " + exception.getMessage()); }
        for (String alias : java.util.Collections.list(keys.aliases())) {
            if (!keys.isKeyEntry(alias)) continue;
            List<X509Certificate> chain = new ArrayList<>();
            for (Certificate certificate : keys.getCertificateChain(alias)) chain.add((X509Certificate) certificate);
            X509Certificate root = certificate(Files.readAllBytes(Path.of(trust)));
            try {
                return new Identity((PrivateKey) keys.getKey(alias, password), path(chain.get(0), chain, Set.of(root), new Date()));
            } catch (java.security.GeneralSecurityException exception) {
                throw new Failure("IDENTITY", "sertifika güven köküne bağlanamadı: " + exception.getMessage());
            }
        }
        throw new Failure("IDENTITY", "PKCS#12 dosyasında anahtar yok");
    }

    /** CAdES detached CMS for PAdES: signing-certificate-v2, no signing-time, optional signature time-stamp. */
    static byte[] cms(byte[] content, Identity identity, Tsa tsa, Stamp[] stamp) throws Exception {
        X509Certificate certificate = identity.path().get(0);
        String algorithm = identity.key().getAlgorithm().equals("EC") ? "SHA256withECDSA" : "SHA256with" + identity.key().getAlgorithm();
        ESSCertIDv2 id = new ESSCertIDv2(new AlgorithmIdentifier(NISTObjectIdentifiers.id_sha256), sha256(certificate.getEncoded()),
            new IssuerSerial(new GeneralNames(new GeneralName(X500Name.getInstance(certificate.getIssuerX500Principal().getEncoded()))),
                certificate.getSerialNumber()));
        AttributeTable signed = new AttributeTable(new Attribute(PKCSObjectIdentifiers.id_aa_signingCertificateV2,
            new DERSet(new SigningCertificateV2(new ESSCertIDv2[] { id }))));
        CMSAttributeTableGenerator attributes = parameters ->
            new DefaultSignedAttributeTableGenerator(signed).getAttributes(parameters).remove(CMSAttributes.signingTime);
        CMSSignedDataGenerator generator = new CMSSignedDataGenerator();
        generator.addSignerInfoGenerator(new JcaSignerInfoGeneratorBuilder(new JcaDigestCalculatorProviderBuilder().build())
            .setSignedAttributeGenerator(attributes)
            .build(new JcaContentSignerBuilder(algorithm).build(identity.key()), certificate));
        generator.addCertificates(new JcaCertStore(identity.path()));
        CMSSignedData data = generator.generate(new CMSProcessableByteArray(content), false);
        if (tsa != null) {
            SignerInformation info = data.getSignerInfos().getSigners().iterator().next();
            stamp[0] = stamp(tsa, info.getSignature());
            info = SignerInformation.replaceUnsignedAttributes(info, new AttributeTable(new Attribute(
                PKCSObjectIdentifiers.id_aa_signatureTimeStampToken,
                new DERSet(ASN1Primitive.fromByteArray(stamp[0].token().getEncoded(ASN1Encoding.DER))))));
            data = CMSSignedData.replaceSigners(data, new SignerInformationStore(info));
        }
        return data.getEncoded(ASN1Encoding.DER);
    }

    interface Signer { byte[] sign(byte[] content) throws Exception; }

    /** Adds an invisible signature (or a document time-stamp) as an incremental update. */
    static byte[] addSignature(byte[] pdf, boolean documentTimeStamp, Signer signer) throws Exception {
        try (PDDocument document = PDDocument.load(pdf); SignatureOptions options = new SignatureOptions()) {
            PDSignature signature = new PDSignature();
            signature.setFilter(PDSignature.FILTER_ADOBE_PPKLITE);
            if (documentTimeStamp) {
                signature.setType(COSName.DOC_TIME_STAMP);
                signature.setSubFilter(COSName.getPDFName("ETSI.RFC3161"));
            } else {
                signature.setSubFilter(COSName.getPDFName("ETSI.CAdES.detached"));
                signature.setSignDate(Calendar.getInstance());
            }
            options.setPreferredSignatureSize(SIGNATURE_SIZE);
            document.addSignature(signature, options);
            ByteArrayOutputStream output = new ByteArrayOutputStream();
            ExternalSigningSupport external = document.saveIncrementalForExternalSigning(output);
            external.setSignature(signer.sign(external.getContent().readAllBytes()));
            return output.toByteArray();
        }
    }

    static Tsa tsa(String path, String pin) throws Exception {
        Properties settings = new Properties();
        settings.load(new StringReader(Files.readString(Path.of(path), StandardCharsets.UTF_8)));
        String url = settings.getProperty("tsa.url"), root = settings.getProperty("tsa.root");
        if (url == null || root == null) throw new Failure("CONFIG", "tsa.url ve tsa.root gerekli");
        return new Tsa(url.trim(), certificate(Base64.getMimeDecoder().decode(root.trim())), pin, settings);
    }

    /** Asks the TSA for a token over the SHA-256 of data and checks it against the configured root and pin. */
    static Stamp stamp(Tsa tsa, byte[] data) throws Exception {
        byte[] digest = sha256(data);
        TimeStampRequestGenerator generator = new TimeStampRequestGenerator();
        generator.setCertReq(true);
        if (tsa.settings().getProperty("tsa.policy") != null)
            generator.setReqPolicy(new ASN1ObjectIdentifier(tsa.settings().getProperty("tsa.policy").trim()));
        TimeStampRequest request = generator.generate(TSPAlgorithms.SHA256, digest, new BigInteger(64, new SecureRandom()));
        byte[] reply;
        try {
            HttpURLConnection connection = (HttpURLConnection) new URL(tsa.url()).openConnection();
            connection.setConnectTimeout(10_000);
            connection.setReadTimeout(30_000);
            connection.setDoOutput(true);
            connection.setRequestProperty("Content-Type", "application/timestamp-query");
            try (OutputStream output = connection.getOutputStream()) { output.write(request.getEncoded()); }
            if (connection.getResponseCode() != 200) throw new java.io.IOException("HTTP " + connection.getResponseCode());
            try (InputStream input = connection.getInputStream()) { reply = input.readAllBytes(); }
        } catch (java.io.IOException exception) {
            throw new Failure("TSA_UNAVAILABLE", "zaman damgası sunucusuna ulaşılamadı: " + exception.getMessage());
        }
        TimeStampResponse response = new TimeStampResponse(reply);
        response.validate(request);
        if (response.getTimeStampToken() == null)
            throw new Failure("TSA_REFUSED", "zaman damgası verilmedi: " + response.getStatusString());
        Stamp stamp = checkToken(response.getTimeStampToken(), digest, Set.of(tsa.root()), List.of());
        if (!tsa.pin().isEmpty() && !fingerprint(stamp.path().get(0)).equalsIgnoreCase(tsa.pin()))
            throw new Failure("TSA_CHANGED", "TSA sertifikası sabitlenen parmak iziyle eşleşmiyor");
        return stamp;
    }

    /** Verifies a token's imprint, signature and TSA certificate chain at its generation time. */
    static Stamp checkToken(TimeStampToken token, byte[] imprint, Collection<X509Certificate> roots,
            Collection<X509Certificate> extra) throws Exception {
        if (!Arrays.equals(token.getTimeStampInfo().getMessageImprintDigest(), imprint))
            throw new Failure("STAMP_INVALID", "zaman damgası bu veriye ait değil");
        List<X509Certificate> pool = certificates(token.getCertificates().getMatches(null));
        pool.addAll(extra);
        X509Certificate certificate = match(token.getSID(), pool);
        if (certificate == null) throw new Failure("STAMP_INVALID", "zaman damgası sertifikası bulunamadı");
        token.validate(new JcaSimpleSignerInfoVerifierBuilder().build(certificate));
        Date at = token.getTimeStampInfo().getGenTime();
        try {
            return new Stamp(token, path(certificate, pool, roots, at));
        } catch (java.security.GeneralSecurityException exception) {
            throw new Failure("STAMP_UNTRUSTED", "zaman damgası güvenilen bir köke bağlanamadı");
        }
    }

    static byte[] digest(TimeStampToken token, byte[] data) throws Exception {
        DigestCalculator calculator = new JcaDigestCalculatorProviderBuilder().build()
            .get(token.getTimeStampInfo().getHashAlgorithm());
        calculator.getOutputStream().write(data);
        return calculator.getDigest();
    }

    /** PKIX path from the certificate to one of the roots at the given time, root included last. */
    @SuppressWarnings("unchecked")
    static List<X509Certificate> path(X509Certificate target, Collection<X509Certificate> pool,
            Collection<X509Certificate> roots, Date at) throws Exception {
        Set<TrustAnchor> anchors = new HashSet<>();
        for (X509Certificate root : roots) anchors.add(new TrustAnchor(root, null));
        X509CertSelector selector = new X509CertSelector();
        selector.setCertificate(target);
        PKIXBuilderParameters parameters = new PKIXBuilderParameters(anchors, selector);
        parameters.setRevocationEnabled(false);
        parameters.setDate(at);
        List<X509Certificate> certificates = new ArrayList<>(pool);
        certificates.add(target);
        parameters.addCertStore(CertStore.getInstance("Collection", new CollectionCertStoreParameters(certificates)));
        PKIXCertPathBuilderResult result = (PKIXCertPathBuilderResult) CertPathBuilder.getInstance("PKIX").build(parameters);
        List<X509Certificate> path = new ArrayList<>((List<X509Certificate>) result.getCertPath().getCertificates());
        path.add(result.getTrustAnchor().getTrustedCert());
        return path;
    }

    /**
     * Finds a CRL for every certificate of the path but the root (distribution points, then crl.* from
     * tsa.properties, then the document's DSS), refuses one revoked before the given time and keeps
     * certificates and CRLs for the DSS.
     */
    static void revocation(List<X509Certificate> path, Date at, Evidence evidence) throws Exception {
        evidence.certificates.addAll(path);
        for (int i = 0; i + 1 < path.size(); i++) {
            X509Certificate certificate = path.get(i), issuer = path.get(i + 1);
            List<String> sources = new ArrayList<>(distributionPoints(certificate));
            for (String key : evidence.settings.stringPropertyNames())
                if (key.startsWith("crl.")) sources.add(evidence.settings.getProperty(key).trim());
            X509CRL crl = null;
            for (String source : sources) {
                try {
                    URLConnection connection = new URL(source).openConnection();
                    connection.setConnectTimeout(10_000);
                    connection.setReadTimeout(30_000);
                    try (InputStream input = connection.getInputStream()) {
                        X509CRL candidate = (X509CRL) X509.generateCRL(input);
                        if (issued(candidate, issuer)) { crl = candidate; break; }
                    }
                } catch (Exception ignored) {
                    // The next source is tried.
                }
            }
            for (int k = evidence.known.size() - 1; crl == null && k >= 0; k--)
                if (issued(evidence.known.get(k), issuer)) crl = evidence.known.get(k);
            if (crl == null)
                throw new Failure("STATUS_UNAVAILABLE", "iptal bilgisi alınamadı: " + certificate.getSubjectX500Principal());
            X509CRLEntry entry = crl.getRevokedCertificate(certificate);
            if (entry != null && !entry.getRevocationDate().after(at))
                throw new Failure("REVOKED", "sertifika iptal edilmiş: " + certificate.getSubjectX500Principal());
            evidence.crls.add(crl);
        }
    }

    static boolean issued(X509CRL crl, X509Certificate issuer) {
        if (!crl.getIssuerX500Principal().equals(issuer.getSubjectX500Principal())) return false;
        try { crl.verify(issuer.getPublicKey()); return true; }
        catch (Exception exception) { return false; }
    }

    static List<String> distributionPoints(X509Certificate certificate) throws Exception {
        List<String> urls = new ArrayList<>();
        byte[] extension = certificate.getExtensionValue(Extension.cRLDistributionPoints.getId());
        if (extension == null) return urls;
        for (DistributionPoint point : CRLDistPoint.getInstance(JcaX509ExtensionUtils.parseExtensionValue(extension)).getDistributionPoints()) {
            if (point.getDistributionPoint() == null || point.getDistributionPoint().getType() != DistributionPointName.FULL_NAME) continue;
            for (GeneralName name : GeneralNames.getInstance(point.getDistributionPoint().getName()).getNames())
                if (name.getTagNo() == GeneralName.uniformResourceIdentifier)
                    urls.add(ASN1IA5String.getInstance(name.getName()).getString());
        }
        return urls;
    }

    static void readDss(PDDocument document, Evidence evidence) throws Exception {
        COSDictionary dss = document.getDocumentCatalog().getCOSObject().getCOSDictionary(COSName.getPDFName("DSS"));
        if (dss == null) return;
        for (byte[] bytes : streams(dss, "Certs")) evidence.pool.add(certificate(bytes));
        for (byte[] bytes : streams(dss, "CRLs")) evidence.known.add((X509CRL) X509.generateCRL(new ByteArrayInputStream(bytes)));
    }

    static List<byte[]> streams(COSDictionary dss, String key) throws Exception {
        List<byte[]> values = new ArrayList<>();
        if (dss.getDictionaryObject(key) instanceof COSArray array)
            for (int i = 0; i < array.size(); i++)
                if (array.getObject(i) instanceof COSStream stream)
                    try (InputStream input = stream.createInputStream()) { values.add(input.readAllBytes()); }
        return values;
    }

    /** Writes the collected certificates and CRLs into the catalog's DSS as an incremental update. */
    static byte[] addDss(byte[] pdf, Evidence evidence) throws Exception {
        try (PDDocument document = PDDocument.load(pdf)) {
            COSDictionary catalog = document.getDocumentCatalog().getCOSObject();
            COSDictionary dss = catalog.getCOSDictionary(COSName.getPDFName("DSS"));
            if (dss == null) {
                dss = new COSDictionary();
                dss.setItem(COSName.TYPE, COSName.getPDFName("DSS"));
                catalog.setItem(COSName.getPDFName("DSS"), dss);
            }
            List<byte[]> certificates = new ArrayList<>(), crls = new ArrayList<>();
            for (X509Certificate certificate : evidence.certificates) certificates.add(certificate.getEncoded());
            for (X509CRL crl : evidence.crls) crls.add(crl.getEncoded());
            append(document, dss, "Certs", certificates);
            append(document, dss, "CRLs", crls);
            dss.setNeedToBeUpdated(true);
            catalog.setNeedToBeUpdated(true);
            ByteArrayOutputStream output = new ByteArrayOutputStream();
            document.saveIncremental(output);
            return output.toByteArray();
        }
    }

    static void append(PDDocument document, COSDictionary dss, String key, List<byte[]> values) throws Exception {
        COSArray array = dss.getDictionaryObject(key) instanceof COSArray existing ? existing : new COSArray();
        Set<String> present = new HashSet<>();
        for (byte[] bytes : streams(dss, key)) present.add(Base64.getEncoder().encodeToString(bytes));
        for (byte[] value : values) {
            if (!present.add(Base64.getEncoder().encodeToString(value))) continue;
            COSStream stream = document.getDocument().createCOSStream();
            try (OutputStream output = stream.createOutputStream(COSName.FLATE_DECODE)) { output.write(value); }
            stream.setNeedToBeUpdated(true);
            array.add(stream);
        }
        array.setNeedToBeUpdated(true);
        dss.setItem(key, array);
    }

    static List<X509Certificate> certificates(Collection<X509CertificateHolder> holders) throws Exception {
        List<X509Certificate> certificates = new ArrayList<>();
        JcaX509CertificateConverter converter = new JcaX509CertificateConverter();
        for (X509CertificateHolder holder : holders) certificates.add(converter.getCertificate(holder));
        return certificates;
    }

    static X509Certificate match(SignerId id, Collection<X509Certificate> certificates) throws Exception {
        for (X509Certificate certificate : certificates)
            if (id.match(new X509CertificateHolder(certificate.getEncoded()))) return certificate;
        return null;
    }

    static X509Certificate certificate(byte[] bytes) throws Exception {
        return (X509Certificate) X509.generateCertificate(new ByteArrayInputStream(bytes));
    }

    static String fingerprint(X509Certificate certificate) throws Exception {
        return HexFormat.of().formatHex(sha256(certificate.getEncoded()));
    }

    static byte[] sha256(byte[] data) throws Exception {
        return MessageDigest.getInstance("SHA-256").digest(data);
    }

    static CertificateFactory certificateFactory() {
        try { return CertificateFactory.getInstance("X.509"); }
        catch (Exception exception) { throw new IllegalStateException(exception); }
    }
}
