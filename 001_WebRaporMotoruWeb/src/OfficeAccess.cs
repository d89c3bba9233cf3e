using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WebRaporMotoru.Web;

/// <summary>
/// Carries a single OfficePermission and nothing else.
/// </summary>
internal sealed record OfficeAccess(OfficePermission Permission);

/// <summary>
/// What a route asks of the pilot session; OfficePilot.Allows maps each to the roles that hold it.
/// </summary>
internal enum OfficePermission
{
    SignedIn,
    Render,
    View,
    Design,
    Publish,
    Monitor,
    Admin
}
