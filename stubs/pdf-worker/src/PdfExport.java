// Stand-in for the PdfExport class of the PDF export worker jar (ReportPdfExportTools.WorkerJar) that
// 002_WebRaporMotoru/src/ReportPdfExport.cs runs as
//   java -Djava.awt.headless=true -cp <worker.jar>:<pdfbox.jar>:<xmpbox.jar> PdfExport <src> <dst>
// Standard input: seven frames (4-byte big-endian length + UTF-8 bytes): title, author, subject,
// keywords, creator, owner password, user password; then two bytes: allow print, allow copy.
// It writes the document information and the same values as XMP, and encrypts with PDFBox's
// StandardProtectionPolicy when an owner password is given. Exit code 0 and a non-empty <dst> mean success.

import java.io.ByteArrayOutputStream;
import java.io.DataInputStream;
import java.io.File;
import java.nio.charset.StandardCharsets;
import org.apache.pdfbox.pdmodel.PDDocument;
import org.apache.pdfbox.pdmodel.PDDocumentInformation;
import org.apache.pdfbox.pdmodel.common.PDMetadata;
import org.apache.pdfbox.pdmodel.encryption.AccessPermission;
import org.apache.pdfbox.pdmodel.encryption.StandardProtectionPolicy;
import org.apache.xmpbox.XMPMetadata;
import org.apache.xmpbox.schema.AdobePDFSchema;
import org.apache.xmpbox.schema.DublinCoreSchema;
import org.apache.xmpbox.schema.PDFAIdentificationSchema;
import org.apache.xmpbox.schema.XMPBasicSchema;
import org.apache.xmpbox.xml.XmpSerializer;

public final class PdfExport {
    public static void main(String[] args) {
        if (args.length != 2) {
            System.err.println("kullanım: PdfExport <kaynak.pdf> <hedef.pdf>");
            System.exit(2);
        }
        try {
            DataInputStream input = new DataInputStream(System.in);
            String[] fields = new String[7];
            for (int i = 0; i < fields.length; i++) {
                byte[] bytes = new byte[input.readInt()];
                input.readFully(bytes);
                fields[i] = new String(bytes, StandardCharsets.UTF_8);
            }
            boolean print = input.readUnsignedByte() != 0, copy = input.readUnsignedByte() != 0;
            try (PDDocument document = PDDocument.load(new File(args[0]))) {
                PDDocumentInformation info = document.getDocumentInformation();
                // An empty frame stands for a value that was not given.
                if (!fields[0].isEmpty()) info.setTitle(fields[0]);
                if (!fields[1].isEmpty()) info.setAuthor(fields[1]);
                if (!fields[2].isEmpty()) info.setSubject(fields[2]);
                if (!fields[3].isEmpty()) info.setKeywords(fields[3]);
                if (!fields[4].isEmpty()) info.setCreator(fields[4]);
                writeMetadata(document, false);
                if (!fields[5].isEmpty()) {
                    AccessPermission permission = new AccessPermission();
                    permission.setCanPrint(print);
                    permission.setCanPrintFaithful(print);
                    permission.setCanExtractContent(copy);
                    StandardProtectionPolicy policy = new StandardProtectionPolicy(fields[5], fields[6], permission);
                    policy.setEncryptionKeyLength(256);
                    document.protect(policy);
                }
                document.save(new File(args[1]));
            }
        } catch (Exception exception) {
            System.err.println("PdfExport: " + exception);
            System.exit(1);
        }
    }

    /** Writes the document information dictionary as XMP, with PDF/A-2b identification when asked. */
    static void writeMetadata(PDDocument document, boolean pdfa) throws Exception {
        PDDocumentInformation info = document.getDocumentInformation();
        XMPMetadata xmp = XMPMetadata.createXMPMetadata();
        if (pdfa) {
            PDFAIdentificationSchema id = xmp.createAndAddPFAIdentificationSchema();
            id.setPart(2);
            id.setConformance("B");
        }
        DublinCoreSchema dc = xmp.createAndAddDublinCoreSchema();
        dc.setFormat("application/pdf");
        if (info.getTitle() != null) dc.setTitle(info.getTitle());
        if (info.getAuthor() != null) dc.addCreator(info.getAuthor());
        if (info.getSubject() != null) dc.setDescription(info.getSubject());
        AdobePDFSchema pdf = xmp.createAndAddAdobePDFSchema();
        if (info.getKeywords() != null) pdf.setKeywords(info.getKeywords());
        if (info.getProducer() != null) pdf.setProducer(info.getProducer());
        XMPBasicSchema basic = xmp.createAndAddXMPBasicSchema();
        if (info.getCreator() != null) basic.setCreatorTool(info.getCreator());
        if (info.getCreationDate() != null) basic.setCreateDate(info.getCreationDate());
        if (info.getModificationDate() != null) basic.setModifyDate(info.getModificationDate());
        ByteArrayOutputStream bytes = new ByteArrayOutputStream();
        new XmpSerializer().serialize(xmp, bytes, true);
        PDMetadata metadata = new PDMetadata(document);
        metadata.importXMPMetadata(bytes.toByteArray());
        document.getDocumentCatalog().setMetadata(metadata);
    }
}
