using System.Text.Json;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

/// <summary>Pilot çalıştırmanın veritabanı aktarımını uçtan uca sınayan yardımcının kalıcı ayarları.</summary>
internal sealed record PilotRolloutSettings(string Database, string MaintenanceMarker);
