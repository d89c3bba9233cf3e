using System.Text.Json;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

/// <summary>Pilot çalıştırmanın veritabanı aktarımını uçtan uca sınayan yardımcının özgün isteği.</summary>
internal sealed record PilotRolloutRequest(string Id, string RunId, string[] Targets);
