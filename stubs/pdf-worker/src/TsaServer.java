// Stand-in for the RFC 3161 time-stamp authority (and its CRL service) that the archive worker
// (ArchivePdf) reaches through tsa.properties, i.e. ReportPdfArchive:EvidenceConfigPath or
// ReportPdfArchive:TsaProfiles:{id}:EvidenceConfigPath.
//   java -cp archive-worker.jar TsaServer --port <N> --dir <folder>
// In <folder> it uses ca.pem/ca-key.pem (test CA) and tsa.pem/tsa-key.pem (time-stamping
// certificate), creating them at first start, and writes tsa.properties for the worker.
// On 127.0.0.1:<N> it answers POST /tsa (application/timestamp-query) and GET /crl (the CA's CRL;
// serials listed in hex, one a line, in <folder>/revoked.txt are revoked).

import com.sun.net.httpserver.HttpExchange;
import com.sun.net.httpserver.HttpServer;
import java.io.File;
import java.io.FileReader;
import java.io.FileWriter;
import java.io.OutputStream;
import java.math.BigInteger;
import java.net.InetAddress;
import java.net.InetSocketAddress;
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.attribute.PosixFilePermissions;
import java.security.KeyPair;
import java.security.KeyPairGenerator;
import java.security.PrivateKey;
import java.security.SecureRandom;
import java.security.cert.X509Certificate;
import java.util.Base64;
import java.util.Date;
import java.util.List;
import org.bouncycastle.asn1.ASN1ObjectIdentifier;
import org.bouncycastle.asn1.pkcs.PrivateKeyInfo;
import org.bouncycastle.asn1.x500.X500Name;
import org.bouncycastle.asn1.x509.BasicConstraints;
import org.bouncycastle.asn1.x509.CRLDistPoint;
import org.bouncycastle.asn1.x509.CRLReason;
import org.bouncycastle.asn1.x509.DistributionPoint;
import org.bouncycastle.asn1.x509.DistributionPointName;
import org.bouncycastle.asn1.x509.ExtendedKeyUsage;
import org.bouncycastle.asn1.x509.Extension;
import org.bouncycastle.asn1.x509.GeneralName;
import org.bouncycastle.asn1.x509.GeneralNames;
import org.bouncycastle.asn1.x509.KeyPurposeId;
import org.bouncycastle.asn1.x509.KeyUsage;
import org.bouncycastle.cert.X509CertificateHolder;
import org.bouncycastle.cert.X509v2CRLBuilder;
import org.bouncycastle.cert.X509v3CertificateBuilder;
import org.bouncycastle.cert.jcajce.JcaCertStore;
import org.bouncycastle.cert.jcajce.JcaX509CertificateConverter;
import org.bouncycastle.cert.jcajce.JcaX509CertificateHolder;
import org.bouncycastle.cert.jcajce.JcaX509ExtensionUtils;
import org.bouncycastle.cert.jcajce.JcaX509v3CertificateBuilder;
import org.bouncycastle.cms.jcajce.JcaSimpleSignerInfoGeneratorBuilder;
import org.bouncycastle.openssl.PEMKeyPair;
import org.bouncycastle.openssl.PEMParser;
import org.bouncycastle.openssl.jcajce.JcaPEMKeyConverter;
import org.bouncycastle.openssl.jcajce.JcaPEMWriter;
import org.bouncycastle.openssl.jcajce.JcaPKCS8Generator;
import org.bouncycastle.operator.jcajce.JcaContentSignerBuilder;
import org.bouncycastle.operator.jcajce.JcaDigestCalculatorProviderBuilder;
import org.bouncycastle.tsp.TSPAlgorithms;
import org.bouncycastle.tsp.TimeStampRequest;
import org.bouncycastle.tsp.TimeStampResponseGenerator;
import org.bouncycastle.tsp.TimeStampTokenGenerator;

public final class TsaServer {
    static final long DAY = 86_400_000L;
    /** Policy under the ITU-T example arc (2.999); the stand-in claims no real policy. */
    static final ASN1ObjectIdentifier POLICY = new ASN1ObjectIdentifier("2.999.3161.1");

    public static void main(String[] args) throws Exception {
        int port = 0;
        File directory = null;
        for (int i = 0; i + 1 < args.length; i += 2) {
            if (args[i].equals("--port")) port = Integer.parseInt(args[i + 1]);
            else if (args[i].equals("--dir")) directory = new File(args[i + 1]);
        }
        if (port <= 0 || directory == null) {
            System.err.println("kullanım: TsaServer --port <N> --dir <klasör>");
            System.exit(2);
        }
        directory.mkdirs();
        File revoked = new File(directory, "revoked.txt");
        String base = "http://127.0.0.1:" + port;
        File caFile = new File(directory, "ca.pem"), caKeyFile = new File(directory, "ca-key.pem");
        File tsaFile = new File(directory, "tsa.pem"), tsaKeyFile = new File(directory, "tsa-key.pem");
        if (!caFile.exists()) {
            KeyPair pair = rsa();
            X500Name name = new X500Name("CN=Rapor Test TSA Kök CA,O=WebRaporMotoru Test");
            JcaX509v3CertificateBuilder builder = new JcaX509v3CertificateBuilder(name, serial(),
                new Date(System.currentTimeMillis() - DAY), new Date(System.currentTimeMillis() + 3650 * DAY), name, pair.getPublic());
            builder.addExtension(Extension.basicConstraints, true, new BasicConstraints(true));
            builder.addExtension(Extension.keyUsage, true, new KeyUsage(KeyUsage.keyCertSign | KeyUsage.cRLSign));
            builder.addExtension(Extension.subjectKeyIdentifier, false, new JcaX509ExtensionUtils().createSubjectKeyIdentifier(pair.getPublic()));
            write(caFile, sign(builder, pair.getPrivate()));
            writeKey(caKeyFile, pair.getPrivate());
        }
        X509Certificate ca = readCertificate(caFile);
        PrivateKey caKey = caKeyFile.exists() ? readKey(caKeyFile) : null;
        if (!tsaFile.exists()) {
            KeyPair pair = rsa();
            JcaX509v3CertificateBuilder builder = new JcaX509v3CertificateBuilder(ca, serial(),
                new Date(System.currentTimeMillis() - DAY), new Date(System.currentTimeMillis() + 2 * 365 * DAY),
                new X500Name("CN=Rapor Test TSA,O=WebRaporMotoru Test"), pair.getPublic());
            JcaX509ExtensionUtils utilities = new JcaX509ExtensionUtils();
            builder.addExtension(Extension.extendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeId.id_kp_timeStamping));
            builder.addExtension(Extension.keyUsage, true, new KeyUsage(KeyUsage.digitalSignature));
            builder.addExtension(Extension.authorityKeyIdentifier, false, utilities.createAuthorityKeyIdentifier(ca));
            builder.addExtension(Extension.subjectKeyIdentifier, false, utilities.createSubjectKeyIdentifier(pair.getPublic()));
            builder.addExtension(Extension.cRLDistributionPoints, false, new CRLDistPoint(new DistributionPoint[] {
                new DistributionPoint(new DistributionPointName(new GeneralNames(
                    new GeneralName(GeneralName.uniformResourceIdentifier, base + "/crl"))), null, null) }));
            write(tsaFile, sign(builder, caKey));
            writeKey(tsaKeyFile, pair.getPrivate());
        }
        X509Certificate tsa = readCertificate(tsaFile);
        PrivateKey tsaKey = readKey(tsaKeyFile);

        // The file's bytes depend only on the URL and the root, so its SHA-256 pin stays stable.
        File settings = new File(directory, "tsa.properties");
        Files.writeString(settings.toPath(), "# Test TSA (stubs/pdf-worker TsaServer)\n"
            + "tsa.url=" + base + "/tsa\n"
            + "tsa.root=" + Base64.getEncoder().encodeToString(ca.getEncoded()) + "\n", StandardCharsets.UTF_8);

        TimeStampTokenGenerator tokens = new TimeStampTokenGenerator(
            new JcaSimpleSignerInfoGeneratorBuilder().build("SHA256withRSA", tsaKey, tsa),
            new JcaDigestCalculatorProviderBuilder().build().get(
                new org.bouncycastle.asn1.x509.AlgorithmIdentifier(org.bouncycastle.asn1.nist.NISTObjectIdentifiers.id_sha256)),
            POLICY);
        tokens.addCertificates(new JcaCertStore(List.of(tsa, ca)));
        TimeStampResponseGenerator responses = new TimeStampResponseGenerator(tokens, TSPAlgorithms.ALLOWED);

        HttpServer server = HttpServer.create(new InetSocketAddress(InetAddress.getLoopbackAddress(), port), 0);
        server.createContext("/tsa", exchange -> {
            try {
                if (!exchange.getRequestMethod().equals("POST")) { reply(exchange, 405, "text/plain", new byte[0]); return; }
                byte[] body;
                synchronized (responses) {
                    TimeStampRequest request = new TimeStampRequest(exchange.getRequestBody().readAllBytes());
                    body = responses.generate(request, serial(), new Date()).getEncoded();
                }
                reply(exchange, 200, "application/timestamp-reply", body);
            } catch (Exception exception) {
                reply(exchange, 400, "text/plain", exception.toString().getBytes(StandardCharsets.UTF_8));
            }
        });
        server.createContext("/crl", exchange -> {
            try {
                if (caKey == null) { reply(exchange, 404, "text/plain", new byte[0]); return; }
                Date now = new Date();
                X509v2CRLBuilder builder = new X509v2CRLBuilder(new JcaX509CertificateHolder(ca).getSubject(), now);
                builder.setNextUpdate(new Date(now.getTime() + DAY));
                builder.addExtension(Extension.authorityKeyIdentifier, false, new JcaX509ExtensionUtils().createAuthorityKeyIdentifier(ca));
                if (revoked.exists())
                    for (String line : Files.readAllLines(revoked.toPath()))
                        if (!line.isBlank()) builder.addCRLEntry(new BigInteger(line.trim(), 16), now, CRLReason.keyCompromise);
                reply(exchange, 200, "application/pkix-crl",
                    builder.build(new JcaContentSignerBuilder("SHA256withRSA").build(caKey)).getEncoded());
            } catch (Exception exception) {
                reply(exchange, 500, "text/plain", exception.toString().getBytes(StandardCharsets.UTF_8));
            }
        });
        server.start();
        System.out.println("TSA hazır: " + base + "/tsa, yapılandırma " + settings.getAbsolutePath());
    }

    static void reply(HttpExchange exchange, int status, String type, byte[] body) throws java.io.IOException {
        exchange.getResponseHeaders().set("Content-Type", type);
        exchange.sendResponseHeaders(status, body.length == 0 ? -1 : body.length);
        try (OutputStream output = exchange.getResponseBody()) { output.write(body); }
    }

    static KeyPair rsa() throws Exception {
        KeyPairGenerator generator = KeyPairGenerator.getInstance("RSA");
        generator.initialize(2048);
        return generator.generateKeyPair();
    }

    static BigInteger serial() { return new BigInteger(63, new SecureRandom()).add(BigInteger.ONE); }

    static X509Certificate sign(X509v3CertificateBuilder builder, PrivateKey key) throws Exception {
        return new JcaX509CertificateConverter().getCertificate(builder.build(new JcaContentSignerBuilder("SHA256withRSA").build(key)));
    }

    static void write(File file, X509Certificate certificate) throws Exception {
        try (JcaPEMWriter writer = new JcaPEMWriter(new FileWriter(file, StandardCharsets.US_ASCII))) { writer.writeObject(certificate); }
    }

    static void writeKey(File file, PrivateKey key) throws Exception {
        Files.writeString(file.toPath(), "", StandardCharsets.US_ASCII);
        Files.setPosixFilePermissions(file.toPath(), PosixFilePermissions.fromString("rw-------"));
        try (JcaPEMWriter writer = new JcaPEMWriter(new FileWriter(file, StandardCharsets.US_ASCII))) {
            writer.writeObject(new JcaPKCS8Generator(key, null));
        }
    }

    static X509Certificate readCertificate(File file) throws Exception {
        try (PEMParser parser = new PEMParser(new FileReader(file, StandardCharsets.US_ASCII))) {
            return new JcaX509CertificateConverter().getCertificate((X509CertificateHolder) parser.readObject());
        }
    }

    static PrivateKey readKey(File file) throws Exception {
        try (PEMParser parser = new PEMParser(new FileReader(file, StandardCharsets.US_ASCII))) {
            Object value = parser.readObject();
            JcaPEMKeyConverter converter = new JcaPEMKeyConverter();
            return value instanceof PEMKeyPair pair ? converter.getKeyPair(pair).getPrivate()
                : converter.getPrivateKey((PrivateKeyInfo) value);
        }
    }
}
