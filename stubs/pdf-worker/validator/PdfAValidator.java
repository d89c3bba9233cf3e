// Stand-in for the veraPDF command-line validator jar (ReportPdfArchive:ValidatorJar) that
// 001_WebRaporMotoruWeb/src/ReportPdfArchive.cs runs as
//   java -jar <ValidatorJar> --format json --flavour 2b <pdf>
// It checks the PDF/A-2b points the archive worker sets: XMP metadata with pdfaid part 2 and
// conformance B, a GTS_PDFA1 output intent with an ICC profile, no encryption and embedded fonts.
// It prints the JSON shape ReportPdfArchive.ValidateAsync reads: report.jobs[0].validationResult[0]
// with jobEndStatus, profileName "PDF/A-2b validation profile" and compliant. Exit code 0 when the
// file was checked (compliant or not), 1 when it could not be read, 2 on wrong arguments.

import java.io.File;
import java.io.InputStream;
import java.util.ArrayList;
import java.util.HashSet;
import java.util.List;
import java.util.Set;
import org.apache.pdfbox.cos.COSBase;
import org.apache.pdfbox.cos.COSDictionary;
import org.apache.pdfbox.cos.COSName;
import org.apache.pdfbox.cos.COSStream;
import org.apache.pdfbox.pdmodel.PDDocument;
import org.apache.pdfbox.pdmodel.PDPage;
import org.apache.pdfbox.pdmodel.PDResources;
import org.apache.pdfbox.pdmodel.common.PDMetadata;
import org.apache.pdfbox.pdmodel.encryption.InvalidPasswordException;
import org.apache.pdfbox.pdmodel.font.PDFont;
import org.apache.pdfbox.pdmodel.font.PDType3Font;
import org.apache.pdfbox.pdmodel.graphics.PDXObject;
import org.apache.pdfbox.pdmodel.graphics.form.PDFormXObject;
import org.apache.pdfbox.pdmodel.interactive.annotation.PDAnnotation;
import org.apache.pdfbox.pdmodel.interactive.annotation.PDAppearanceDictionary;
import org.apache.pdfbox.pdmodel.interactive.annotation.PDAppearanceEntry;
import org.apache.pdfbox.pdmodel.interactive.annotation.PDAppearanceStream;
import javax.xml.parsers.DocumentBuilderFactory;
import org.w3c.dom.Element;
import org.w3c.dom.NodeList;

public final class PdfAValidator {
    record Rule(String clause, String description, List<String> failures) {}

    public static void main(String[] args) {
        String format = null, flavour = null, file = null;
        for (int i = 0; i < args.length; i++) {
            if (args[i].equals("--format") && i + 1 < args.length) format = args[++i];
            else if (args[i].equals("--flavour") && i + 1 < args.length) flavour = args[++i];
            else file = args[i];
        }
        if (!"json".equals(format) || !"2b".equals(flavour) || file == null) {
            System.err.println("kullanım: --format json --flavour 2b <pdf> (yalnız bu biçim ve profil)");
            System.exit(2);
        }
        Rule metadata = new Rule("6.6.2.1", "The document catalog shall contain a Metadata stream with XMP", new ArrayList<>());
        Rule identification = new Rule("6.6.4", "XMP pdfaid:part shall be 2 and pdfaid:conformance B", new ArrayList<>());
        Rule intent = new Rule("6.2.3", "A GTS_PDFA1 output intent with a DestOutputProfile ICC stream shall be present", new ArrayList<>());
        Rule encryption = new Rule("6.1.3", "The trailer shall not contain an Encrypt key", new ArrayList<>());
        Rule fonts = new Rule("6.2.11.4.1", "Font programs of all fonts used shall be embedded", new ArrayList<>());
        List<Rule> rules = List.of(metadata, identification, intent, encryption, fonts);
        File pdf = new File(file);
        try (PDDocument document = PDDocument.load(pdf)) {
            if (document.isEncrypted()) encryption.failures().add("Encrypt");
            PDMetadata stream = document.getDocumentCatalog().getMetadata();
            if (stream == null) metadata.failures().add("Catalog has no Metadata");
            else {
                try (InputStream input = stream.exportXMPMetadata()) {
                    DocumentBuilderFactory factory = DocumentBuilderFactory.newInstance();
                    factory.setNamespaceAware(true);
                    factory.setFeature("http://apache.org/xml/features/disallow-doctype-decl", true);
                    Element root = factory.newDocumentBuilder().parse(input).getDocumentElement();
                    String part = pdfaid(root, "part"), conformance = pdfaid(root, "conformance");
                    if (!"2".equals(part) || !"B".equals(conformance))
                        identification.failures().add("pdfaid:part " + part + " pdfaid:conformance " + conformance);
                } catch (Exception exception) {
                    metadata.failures().add("XMP cannot be parsed: " + exception.getMessage());
                }
            }
            boolean found = false;
            for (var outputIntent : document.getDocumentCatalog().getOutputIntents()) {
                COSDictionary value = (COSDictionary) outputIntent.getCOSObject();
                found |= COSName.getPDFName("GTS_PDFA1").equals(value.getCOSName(COSName.S))
                    && value.getDictionaryObject(COSName.getPDFName("DestOutputProfile")) instanceof COSStream;
            }
            if (!found) intent.failures().add("no GTS_PDFA1 output intent");
            Set<COSBase> seen = new HashSet<>();
            int number = 0;
            for (PDPage page : document.getPages()) {
                number++;
                check(page.getResources(), "page " + number, fonts.failures(), seen);
                for (PDAnnotation annotation : page.getAnnotations()) {
                    PDAppearanceDictionary appearance = annotation.getAppearance();
                    if (appearance == null) continue;
                    PDAppearanceEntry entry = appearance.getNormalAppearance();
                    if (entry == null) continue;
                    if (entry.isStream()) check(entry.getAppearanceStream().getResources(), "annotation on page " + number, fonts.failures(), seen);
                    else for (PDAppearanceStream state : entry.getSubDictionary().values())
                        check(state.getResources(), "annotation on page " + number, fonts.failures(), seen);
                }
            }
        } catch (InvalidPasswordException exception) {
            // A file that needs a password to open is encrypted; nothing else can be read from it.
            encryption.failures().add("Encrypt (open password)");
        } catch (Exception exception) {
            System.out.println("{\"report\":{\"jobs\":[{\"itemDetails\":{\"name\":" + json(pdf.getPath())
                + "},\"taskException\":{\"exceptionMessage\":" + json(exception.toString()) + "},\"validationResult\":[]}]}}");
            System.exit(1);
        }
        int failed = 0, checks = 0;
        StringBuilder summaries = new StringBuilder();
        for (Rule rule : rules) {
            checks += Math.max(1, rule.failures().size());
            if (rule.failures().isEmpty()) continue;
            failed++;
            if (summaries.length() > 0) summaries.append(',');
            summaries.append("{\"ruleStatus\":\"FAILED\",\"specification\":\"ISO 19005-2:2011\",\"clause\":").append(json(rule.clause()))
                .append(",\"testNumber\":1,\"status\":\"failed\",\"failedChecks\":").append(rule.failures().size())
                .append(",\"description\":").append(json(rule.description()))
                .append(",\"checks\":[");
            for (int i = 0; i < rule.failures().size(); i++)
                summaries.append(i == 0 ? "" : ",").append("{\"status\":\"failed\",\"context\":").append(json(rule.failures().get(i))).append('}');
            summaries.append("]}");
        }
        boolean compliant = failed == 0;
        int failedChecks = rules.stream().mapToInt(rule -> rule.failures().size()).sum();
        System.out.println("{\"report\":{\"jobs\":[{\"itemDetails\":{\"name\":" + json(pdf.getPath()) + ",\"size\":" + pdf.length()
            + "},\"validationResult\":[{\"details\":{\"passedRules\":" + (rules.size() - failed) + ",\"failedRules\":" + failed
            + ",\"passedChecks\":" + (checks - failedChecks) + ",\"failedChecks\":" + failedChecks
            + ",\"ruleSummaries\":[" + summaries + "]},\"jobEndStatus\":\"normal\",\"profileName\":\"PDF/A-2b validation profile\""
            + ",\"statement\":" + json(compliant ? "PDF file is compliant with Validation Profile requirements."
                : "PDF file is not compliant with Validation Profile requirements.")
            + ",\"compliant\":" + compliant + "}]}]}}");
    }

    /** Fonts of a resource dictionary and of the form XObjects and Type 3 glyphs it reaches. */
    static void check(PDResources resources, String where, List<String> failures, Set<COSBase> seen) throws Exception {
        if (resources == null || !seen.add(resources.getCOSObject())) return;
        for (COSName name : resources.getFontNames()) {
            PDFont font = resources.getFont(name);
            if (font == null) continue;
            if (font instanceof PDType3Font type3) check(type3.getResources(), where, failures, seen);
            else if (!font.isEmbedded()) failures.add(font.getName() + " (" + where + ")");
        }
        for (COSName name : resources.getXObjectNames()) {
            PDXObject object = resources.getXObject(name);
            if (object instanceof PDFormXObject form) check(form.getResources(), where, failures, seen);
        }
    }

    /** A pdfaid property, written either as an element or as an attribute of rdf:Description. */
    static String pdfaid(Element root, String name) {
        String namespace = "http://www.aiim.org/pdfa/ns/id/";
        NodeList elements = root.getElementsByTagNameNS(namespace, name);
        if (elements.getLength() > 0) return elements.item(0).getTextContent().trim();
        NodeList descriptions = root.getElementsByTagNameNS("http://www.w3.org/1999/02/22-rdf-syntax-ns#", "Description");
        for (int i = 0; i < descriptions.getLength(); i++) {
            Element description = (Element) descriptions.item(i);
            if (description.hasAttributeNS(namespace, name)) return description.getAttributeNS(namespace, name).trim();
        }
        return null;
    }

    static String json(String value) {
        StringBuilder text = new StringBuilder("\"");
        for (char character : value.toCharArray()) {
            switch (character) {
                case '"' -> text.append("\\\"");
                case '\\' -> text.append("\\\\");
                default -> {
                    if (character < 0x20) text.append(String.format("\\u%04x", (int) character));
                    else text.append(character);
                }
            }
        }
        return text.append('"').toString();
    }
}
