namespace TcmbKur.Kurulum;

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Mevcut kuruluş klasörünü bulur; sabit bir klasöre bakmaz, birkaç kaynağı sırayla dener.
/// </summary>
public static partial class MevcutKurulum
{
    /// <summary>Kurulumla yazılan kayıt dosyasının adı.</summary>
    public const string KayitDosyasi = "kurulum.json";

    /// <summary>Kurulum kaydının klasörü.</summary>
    public static string KayitKlasoru => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ERP", "Kurulum", "TCMBKUR");

    /// <summary>Kurulum kaydının yolu.</summary>
    public static string KayitYolu => Path.Combine(KayitKlasoru, KayitDosyasi);

    /// <summary>
    /// Komut satırından program klasörünü çıkarır. Yol tırnaklı ya da tırnaksız olabilir, ardından argümanlar gelebilir.
    /// </summary>
    public static string? BinYolundanKlasor(string? binYolu)
    {
        // A blank command line yields null, so the caller moves on to the next source.
        if (string.IsNullOrWhiteSpace(binYolu)) { return null; }
        // Group 1 captures a quoted path and group 2 captures the text up to the first ".exe"
        // followed by a space or the end. For example, "C:\A B\TcmbKur.App.exe" -k gives C:\A B,
        // and C:\A\x.exe -k gives C:\A.
        Match eslesme = ExeDeseni().Match(binYolu.Trim());
        if (!eslesme.Success) { return null; }
        string yol = (eslesme.Groups[1].Success ? eslesme.Groups[1].Value : eslesme.Groups[2].Value).Trim();
        // GetFullPath can throw on malformed paths. Any such failure returns null, so the search
        // continues with the other sources.
        try { return Path.GetDirectoryName(Path.GetFullPath(yol)); }
        catch { return null; }
    }

    /// <summary>Kurulumun kendi kaydındaki kuruluş klasörü.</summary>
    public static string? KayittanKlasor(string? json) => Alan(json, null, "Klasor");

    /// <summary>Kurulum kaydındaki kapsam.</summary>
    public static TcmbKur.App.Setup.ErisimTuru? KayittanKapsam(string? json) =>
        TcmbKur.App.Setup.ErisimKapsami.TurCoz(Alan(json, null, "Kapsam"));

    /// <summary>Güncelleyicinin kendi ayarlarındaki kuruluş klasörü.</summary>
    public static string? AyardanKlasor(string? json) => Alan(json, "Uygulayici", "HedefKlasor");

    private static string? Alan(string? json, string? bolum, string ad)
    {
        if (string.IsNullOrWhiteSpace(json)) { return null; }
        try
        {
            // The root must be a JSON object. An array or scalar root is treated as "no value".
            if (JsonNode.Parse(json) is not JsonObject kok) { return null; }
            // If the section is missing or is not an object, hedef becomes null and the lookup
            // yields null.
            JsonObject? hedef = bolum is null ? kok : kok[bolum] as JsonObject;
            // GetValue<string> throws InvalidOperationException when the field is not a JSON
            // string, for example a number. The catch below turns that into null.
            string? deger = hedef?[ad]?.GetValue<string>();
            return string.IsNullOrWhiteSpace(deger) ? null : deger.Trim();
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Kaynakları sırayla dener; ilk geçerli sonuç kazanır.
    /// </summary>
    /// <param name="gecerliMi">Yolun gerçekten bir kurulum olduğunu doğrular.</param>
    public static Bulgu? Sec(IEnumerable<(string Kaynak, string? Yol)> adaylar, Func<string, bool> gecerliMi)
    {
        // The array order is the priority order. The first candidate that passes the check wins,
        // and later candidates are never examined.
        foreach ((string kaynak, string? yol) in adaylar)
        {
            if (string.IsNullOrWhiteSpace(yol)) { continue; }
            string tam;
            // Surrounding whitespace and quotes are stripped first, so "\"C:\X\"" resolves to
            // C:\X. A path that cannot be resolved skips to the next candidate.
            try { tam = Path.GetFullPath(yol.Trim().Trim('"')); }
            catch { continue; }
            if (gecerliMi(tam)) { return new Bulgu(tam, kaynak); }
        }
        return null;
    }

    /// <summary>
    /// Klasörde uygulamanın exe'si var mı?
    /// </summary>
    public static bool KurulumMu(string klasor) => File.Exists(Path.Combine(klasor, "TcmbKur.App.exe"));

    /// <summary>
    /// Servis kaydı, kurulum kaydı ve güncelleyici ayarı sırayla denenir; klasörde uygulamanın exe'si olan ilk kaynak kazanır.
    /// </summary>
    public static Bulgu? Bul(string servisAdi) => Sec(
        new (string, string?)[]
        {
            ("servis kaydı", Servis.Var(servisAdi) ? BinYolundanKlasor(Servis.BinYolu(servisAdi)) : null),
            ("kurulum kaydı", KayittanKlasor(Oku(KayitYolu))),
            ("güncelleyici ayarı", AyardanKlasor(Oku(Path.Combine(Guncelleyici.Klasor, "ayarlar.json")))),
        },
        KurulumMu);

    /// <summary>Kurulum kaydının ham metni.</summary>
    public static string? KayitOku() => Oku(KayitYolu);

    /// <summary>Dosya yoksa ya da okunamazsa null döner.</summary>
    private static string? Oku(string yol)
    {
        // Only a missing file or an IO or access error yields null. Other exceptions reach the
        // caller.
        try { return File.Exists(yol) ? File.ReadAllText(yol) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Kurulum bittiğinde kaydı yazar.
    /// </summary>
    /// <returns>Hata yoksa null.</returns>
    public static string? Yaz(string klasor, string servisAdi, int port, TcmbKur.App.Setup.ErisimTuru kapsam)
    {
        // Every failure is returned as its message instead of being thrown. A null return means
        // the record was written.
        try
        {
            // The folder must exist before icacls runs so the restricted ACL can be applied to it.
            Directory.CreateDirectory(KayitKlasoru);
            // Kayıt klasörüne yalnızca yöneticiler ve SYSTEM erişebilir.
            Erp.Kurulum.Komut.AclSertlestir(KayitKlasoru);
            // Guncelleme uses the round-trip "o" format, which keeps the offset.
            var kayit = new JsonObject
            {
                ["Urun"] = "TCMBKUR",
                ["Klasor"] = klasor,
                ["ServisAdi"] = servisAdi,
                ["Port"] = port,
                ["Kapsam"] = ErisimSecimi.Ad(kapsam),
                ["Guncelleme"] = DateTimeOffset.Now.ToString("o"),
            };
            // The record is written to a side file first and then moved over the real one. Readers
            // therefore see either the old record or the complete new one, never a partial file.
            string gecici = KayitYolu + ".yeni";
            File.WriteAllText(gecici, kayit.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), System.Text.Encoding.UTF8);
            // overwrite is true because a reinstall replaces the existing record.
            File.Move(gecici, KayitYolu, true);
            return null;
        }
        catch (Exception hata) { return hata.Message; }
    }

    /// <summary>Bulunan kuruluş klasörü ve onu veren kaynak.</summary>
    public sealed record Bulgu(string Klasor, string Kaynak);

    /// <summary>Tırnaklı yolu ya da .exe ile biten ilk bloğu alır; ardından boşluk ya da satır sonu gelmelidir.</summary>
    [GeneratedRegex(@"^(?:""([^""]+)""|(.+?\.exe))(?:\s|$)", RegexOptions.IgnoreCase)]
    private static partial Regex ExeDeseni();
}
