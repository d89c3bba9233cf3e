using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace WebRaporMotoru.Web;

/// <summary>
/// One catalog column: its name, its type name and whether it is nullable.
/// </summary>
internal sealed record CatalogColumn(string Name, string Type, bool Nullable);
