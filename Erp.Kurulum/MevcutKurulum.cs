namespace Erp.Kurulum;

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Önceki kurulumun klasörünü bulur: servisin komut satırı, kurulum kaydı ve güncelleyici ayarı
/// sırayla denenir.
/// </summary>
public static partial class MevcutKurulum
{
    /// <summary>
    /// Servis komut satırındaki programın yolu: tırnaklı yol ya da ardından boşluk veya satır sonu
    /// gelen ilk <c>.exe</c>'ye kadarki metin. Boşsa ya da okunamazsa null.
    /// </summary>
    public static string? BinYolundanExe(string? binYolu)
    {
        if (string.IsNullOrWhiteSpace(binYolu)) return null;
        var eslesme = ExeDeseni().Match(binYolu.Trim());
        if (!eslesme.Success) return null;
        var yol = (eslesme.Groups[1].Success ? eslesme.Groups[1].Value : eslesme.Groups[2].Value).Trim();
        return yol.Length == 0 ? null : yol;
    }

    /// <summary>
    /// Önceki kurulumun klasörü: uygulamanın exe'sini tutan ilk aday kazanır; hiçbiri değilse null.
    /// </summary>
    public static string? Bul(UrunProfili p, string servisAdi, string? eskiBin, string? kayitJson, string programDataKoku)
    {
        var ayar = Path.Combine(Guncelleyici.Klasor(p, programDataKoku), p.GuncelleyiciAyarDosyasi);
        string?[] adaylar =
        [
            Path.GetDirectoryName(BinYolundanExe(eskiBin)),
            KayittanKlasor(kayitJson),
            Guncelleyici.AyardanKlasor(File.Exists(ayar) ? File.ReadAllText(ayar) : null, servisAdi),
        ];
        foreach (var aday in adaylar)
        {
            if (string.IsNullOrWhiteSpace(aday)) continue;
            string tam;
            try { tam = Path.GetFullPath(aday.Trim().Trim('"')); }
            catch { continue; }
            if (File.Exists(Path.Combine(tam, p.UygulamaExe))) return tam;
        }
        return null;
    }

    /// <summary>Kurulum kaydındaki <c>Klasor</c>; yoksa ya da okunamazsa null.</summary>
    private static string? KayittanKlasor(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return (JsonNode.Parse(json) as JsonObject)?["Klasor"] is JsonValue deger
                && deger.TryGetValue<string>(out var klasor) ? klasor : null;
        }
        catch (JsonException) { return null; }
    }

    [GeneratedRegex(@"^(?:""([^""]+)""|(.+?\.exe))(?:\s|$)", RegexOptions.IgnoreCase)]
    private static partial Regex ExeDeseni();
}
