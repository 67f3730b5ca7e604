namespace Erp.Kurulum;

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Kurulum kaydı: <c>{ProgramData}\ERP\Kurulum\{UrunKodu}\kurulum.json</c>. Yeri ve alanları
/// önceki sürümlerinkiyle aynıdır, böylece eski kurulumlar da bulunur.
/// </summary>
public sealed class KurulumKaydi(UrunProfili profil, string programDataKoku, Action<string> uyari)
{
    /// <summary>Kayıt dosyasının adı.</summary>
    public const string Dosya = "kurulum.json";

    /// <summary>Kaydın klasörü; yalnız yöneticiler ve SYSTEM erişir.</summary>
    public string Klasor { get; } = Path.Combine(programDataKoku, "ERP", "Kurulum", profil.UrunKodu);

    public string Yol => Path.Combine(Klasor, Dosya);

    /// <summary>Kaydın ham metni; yoksa ya da okunamazsa null.</summary>
    public string? Oku()
    {
        try { return File.Exists(Yol) ? File.ReadAllText(Yol) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Kaydı yazar; ürünün ek alanları (<see cref="DinlemeKarari.KayitAlanlari"/>) da eklenir.
    /// Yazılamazsa uyarılır, kurulum sürer.
    /// </summary>
    public void Yaz(string klasor, string servisAdi, int port,
        IReadOnlyDictionary<string, string>? ekAlanlar, Action<string> aclSertlestir)
    {
        try
        {
            Directory.CreateDirectory(Klasor);
            aclSertlestir(Klasor);
            var kayit = new JsonObject
            {
                ["Urun"] = profil.UrunKodu,
                ["Klasor"] = klasor,
                ["ServisAdi"] = servisAdi,
                ["Port"] = port,
            };
            foreach (var (ad, deger) in ekAlanlar ?? new Dictionary<string, string>())
                kayit[ad] = deger;
            kayit["Guncelleme"] = DateTimeOffset.Now.ToString("o");
            // Readers see either the old record or the whole new one, never a partial file.
            var gecici = Yol + ".yeni";
            File.WriteAllText(gecici, kayit.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            File.Move(gecici, Yol, overwrite: true);
        }
        catch (Exception hata)
        {
            uyari($"Kurulum kaydı yazılamadı ({Yol}): {hata.Message}");
        }
    }

    /// <summary>Kaldırmada kaydı siler.</summary>
    public void Sil()
    {
        if (File.Exists(Yol)) File.Delete(Yol);
    }
}
