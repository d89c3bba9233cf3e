using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("WebRaporMotoru")]
[assembly: AssemblyDescription("Web tabanlı rapor motoru")]
[assembly: InternalsVisibleTo("WebRaporMotoru.Tests")]
