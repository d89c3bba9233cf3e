#!/bin/sh
# Builds the stand-ins for the Java jars the service runs but the tree does not hold:
#   build/archive-worker.jar  PdfExport (ReportPdfArchive:WorkerJar for the engine's PDF export),
#                             ArchivePdf (ReportPdfArchive:WorkerJar) and TsaServer (test TSA)
#   build/pdfa-validator.jar  veraPDF-style validator (ReportPdfArchive:ValidatorJar)
# against Debian's jars: apt-get install -y libpdfbox2-java libbcprov-java libbcpkix-java icc-profiles-free
# The jars name their libraries in the manifest Class-Path, so only the classpath the C# builds is needed.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
lib=${JAVA_LIBRARY_DIR:-/usr/share/java}
jars="pdfbox2 fontbox2 xmpbox commons-logging bcprov bcpkix bcutil"
classpath=
manifestPath=
for name in $jars; do
    [ -f "$lib/$name.jar" ] || { echo "eksik: $lib/$name.jar (apt-get install -y libpdfbox2-java libbcprov-java libbcpkix-java)" >&2; exit 1; }
    classpath="$classpath${classpath:+:}$lib/$name.jar"
    manifestPath="$manifestPath${manifestPath:+ }$lib/$name.jar"
done
out="$here/build"
rm -rf "$out"
mkdir -p "$out/worker" "$out/validator"
javac --release 17 -encoding UTF-8 -cp "$classpath" -d "$out/worker" "$here"/src/*.java
javac --release 17 -encoding UTF-8 -cp "$classpath" -d "$out/validator" "$here"/validator/*.java
printf 'Class-Path: %s\n' "$manifestPath" > "$out/worker.mf"
printf 'Main-Class: PdfAValidator\nClass-Path: %s\n' "$manifestPath" > "$out/validator.mf"
jar --create --file "$out/archive-worker.jar" --manifest "$out/worker.mf" -C "$out/worker" .
jar --create --file "$out/pdfa-validator.jar" --manifest "$out/validator.mf" -C "$out/validator" .
rm -rf "$out/worker" "$out/validator" "$out/worker.mf" "$out/validator.mf"
echo "$out/archive-worker.jar"
echo "$out/pdfa-validator.jar"
