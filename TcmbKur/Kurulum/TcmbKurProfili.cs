using System.Text.Json;
using System.Text.Json.Nodes;
using Erp.Kurulum;
using TcmbKur.App.Setup;

namespace TcmbKur.Kurulum;

/// <summary>
/// TCMB Kur kurulumunun ürüne özel kuralları: ürün profili (ad, dizin, paket,
/// durum hedefi, ağ bildirimi) ve güvenlik duvarı kancaları.
/// </summary>
public static class TcmbKurProfili
{
    /// <summary>Varsayılan servis adı.</summary>
    public const string VarsayilanServis = "ERP TcmbKur";

    /// <summary>Hizmetler'de görünen ad.</summary>
    public const string VarsayilanGorunenAd = "ERP TcmbKur - Logo ERP TCMB Kur Servisi";

    /// <summary>Varsayılan klasör.</summary>
    public const string VarsayilanKlasor = @"C:\ERP\TcmbKur";

    /// <summary>Varsayılan panel portu.</summary>
    public const int VarsayilanPort = 5230;

    /// <summary>Günlük güncelleme saati.</summary>
    public const string VarsayilanSaat = "03:20";

    /// <summary>Kapsam seçeneğinin komut satırı adı.</summary>
    public const string ErisimSecenegi = "--erisim";

    /// <summary>Erişim kapsamının defterdeki alan adı.</summary>
    public const string KapsamAlani = "Kapsam";

    /// <summary>Paketin gömülü kaynak adı.</summary>
    public const string PaketKaynakAdi = "TcmbKur.Kurulum.payload.zip";

    /// <summary>Durum panelinin hedefi.</summary>
    public const string KurulumDurumuHedefi = "/setup/index.html";

    /// <summary>
    /// TCMB Kur kurulumunun ürün profilini oluşturur.
    /// </summary>
    public static UrunProfili Olustur(IProcessRunner? surec = null, Func<int, string[]>? agAdresleri = null)
    {
        // One firewall object is shared by the install, listen and uninstall hooks below, so all
        // of them use the same process runner.
        var duvar = new GuvenlikDuvari(surec ?? new SistemSureci());
        agAdresleri ??= AgAdresleri.Baglantilar;

        return new UrunProfili
        {
            UrunKodu = "TCMBKUR",
            UrunAdi = "TCMB Kur",
            UygulamaAdi = Path.GetFileNameWithoutExtension(TcmbKur.App.Guncelleme.GuncelleyiciSabitleri.UygulamaExe),
            KurulumExeAdi = "TcmbKurKurulum",

            VarsayilanServis = VarsayilanServis,
            VarsayilanGorunenAd = VarsayilanGorunenAd,
            VarsayilanKlasor = VarsayilanKlasor,
            VarsayilanPort = VarsayilanPort,
            VarsayilanKonak = Konak(ErisimTuru.YalnizSunucu),

            Aciklama = "Logo ERP için TCMB kur servisi: günlük kurları indirir, Logo kur tablolarına yazar, e-posta ile raporlar",
            Baslik = "TCMB Kur — Logo ERP kur servisi kurulumu",
            SihirbazYolu = KurulumDurumuHedefi,
            GuncellemedePanelAc = true,
            SonrakiAdim = "açılan ekranda Logo klasörü, SQL bilgileri, lisans ve e-posta ayarları sorulacak.",

            KorunanVeri = "%ProgramData%\\ERP (Lisans\\TCMBKUR, Anahtarlar\\TCMBKUR, Logo\\TCMBKUR) ve SQL veritabanı",
            KorunanDosyalar =
            [
                "appsettings.Production.json",
                "listen-url.txt",
            ],
            YardimNotu = """
                Kurulum SQL Server'a ve Logo veritabanına DOKUNMAZ. Bağlantı bilgileri kurulumdan sonra
                tarayıcıda açılan ekranda sorulur.
                """,

            PaketKaynakAdi = PaketKaynakAdi,
            PaketDerlemesi = typeof(TcmbKurProfili).Assembly,

            BosOlmasiGerekenBaglantilar = ["TcmbKur"],

            PaketDenetimi = LisansAnahtarlariBosMu,

            Guncelleyici = GuncelleyiciTuru.PaketBolumu,
            GuncellemeSaati = VarsayilanSaat,
            UygulayiciExe = TcmbKur.App.Guncelleme.GuncelleyiciSabitleri.UygulayiciExe,

            EkSecenekler =
            [
                new EkSecenek
                {
                    // This shares the "--erisim" name with ErisimSecimi.AcikSecim, and KonakSec
                    // reads it by this name; renaming one alone breaks the explicit choice.
                    Ad = ErisimSecenegi,
                    TakmaAdlar = ["-e"],
                    DegerAdi = "ag|sunucu",
                    // Yeniden çalıştırmada açık seçim yokken önce mevcut kapsam korunur.
                    Aciklama = "Panele kim erişebilir (varsayılan: mevcut kurulumun kapsamı korunur;\nyoksa sunucu). ag = yerel ağdaki makineler de, sunucu = yalnız bu sunucu",
                    Dogrula = deger => ErisimKapsami.TurCoz(deger) is null
                        ? "«ag» ya da «sunucu» bekleniyor."
                        : null,
                },
            ],

            DinlemeKonagi = baglam => KonakSec(baglam),

            // Duvar kuralı dinleme adresi ayarlandıktan sonra uygulanır.
            DinlemeAyarlandi = sonuc => DuvarUygula(duvar, sonuc),

            // Kaldırmada servisin portundaki duvar kuralı da silinir.
            Kaldirildi = kaldirma => DuvarKaldir(duvar, kaldirma),

            // Yerel ağ kapsamında ağdan erişim adresleri.
            BasariSatirlari = baglam => AgSatirlari(baglam, agAdresleri),
        };
    }

    /// <summary>Panelin dinleme adresi: yerel ağda <c>+</c>, yalnız sunucuda loopback.</summary>
    public static string Konak(ErisimTuru tur) =>
        tur == ErisimTuru.YerelAg ? "+" : "127.0.0.1";

    /// <summary>Panelin dinleyeceği adresi çözümler — tek sorumlu, test edilebilir sınır.</summary>
    public static DinlemeKarari KonakSec(DinlemeBaglami baglam)
    {
        // An invalid --erisim value becomes null here and counts as no explicit choice; Dogrula is
        // what rejects it earlier.
        var secim = ErisimSecimi.Sec(
            // Açıkça verilen bayrak en önce gelir; yoksa mevcut servis ya da kurulum kaydı korunur;
            // o da yoksa varsayılan dar kapsama düşülür.
            ErisimKapsami.TurCoz(baglam.Secenekler.EkDeger(ErisimSecenegi)),
            baglam.EskiBin,
            baglam.KayitJson);

        return new DinlemeKarari(Konak(secim.Tur))
        {
            Not = "erişim: " + ErisimSecimi.Etiket(secim.Tur) + (secim.Korundu ? " (mevcut kapsam korundu)" : ""),
            // Kayıt sözleşmesi: {"Kapsam": "ag"|"sunucu"} — ErisimSecimi.KayittanKapsam aynı alanı okur.
            KayitAlanlari = new Dictionary<string, string>
            {
                [KapsamAlani] = ErisimSecimi.Ad(secim.Tur),
            },
        };
    }

    /// <summary>Dinleme ayarlandıktan sonra duvar kuralını kurar; port değiştiyse
    /// önceki portun kuralını kaldırır.</summary>
    public static KancaNotu DuvarUygula(GuvenlikDuvari duvar, DinlemeSonucu sonuc)
    {
        // An old port's rule is removed only when the port actually changed; its result is
        // ignored, so a missing old rule does not fail the install.
        if (sonuc.EskiPort is { } eskiPort && eskiPort != sonuc.Port)
            duvar.Kaldir(eskiPort, out _);

        // Scope is re-derived from the final listen address rather than the earlier choice, so the
        // rule matches what was actually configured.
        var kapsam = ErisimKapsami.Coz(sonuc.DinlemeAdresi);
        var (tamam, ozet) = duvar.Uygula(kapsam, sonuc.Port);
        return new KancaNotu(ozet, !tamam);
    }

    /// <summary>Eski servis kaydındaki portun duvar kuralını kaldırır; port
    /// çözülemezse <c>null</c>.</summary>
    public static KancaNotu? DuvarKaldir(GuvenlikDuvari duvar, KaldirmaBaglami kaldirma)
    {
        // With no old binPath or no port in it, nothing is removed and no note is produced.
        if (Servis.PortCoz(kaldirma.EskiBin) is not { } port) return null;

        var kaldirildi = duvar.Kaldir(port, out var ozet);
        return new KancaNotu(ozet, !kaldirildi);
    }

    /// <summary>
    /// Yerel ağdan erişim adreslerini çıktı satırı olarak verir.
    /// </summary>
    /// <remarks>
    /// Yalnız yerel ağ kapsamında satır üretilir; adres bulunamazsa yer tutucu
    /// bir adres basılır.
    /// </remarks>
    public static IEnumerable<string> AgSatirlari(BasariBaglami baglam, Func<int, string[]> agAdresleri)
    {
        // Lines are produced only when the host is exactly "+", so the loopback scope prints no
        // network address.
        if (Konak(ErisimTuru.YerelAg) != baglam.Konak) yield break;

        var adresler = agAdresleri(baglam.Port);
        yield return adresler.Length == 0
            ? $"  Ağdan          : http://<bu-sunucunun-ip-adresi>:{baglam.Port}"
            : "  Ağdan          : " + string.Join("  ", adresler);
    }

    /// <summary>
    /// Paketteki lisans sırlarının (<c>ApiKey</c>/<c>LicenseKey</c>, Y-413) boş olduğunu denetler;
    /// doluysa hata iletisini, değilse <c>null</c> verir.
    /// </summary>
    /// <remarks>
    /// Paketteki <c>appsettings.json</c> okunamazsa (geçersiz JSON) da pakete güvenilmez.
    /// </remarks>
    /// <param name="icerik">Denetlenen paket içeriği.</param>
    public static string? LisansAnahtarlariBosMu(PaketIcerigi icerik)
    {
        var commands = icerik.MetinOku("appsettings.json");
        // A package without appsettings.json passes this check.
        if (commands is null) return null;

        JsonObject? root;
        try
        {
            // Comments and trailing commas are allowed so a hand-edited but valid settings file is
            // not rejected as corrupt.
            root = JsonNode.Parse(commands, documentOptions: new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            }) as JsonObject;
        }
        catch (JsonException)
        {
            // Unreadable JSON stops the install, because the secrets cannot be confirmed empty.
            return "Paketteki appsettings.json okunamadı (geçersiz JSON) — paket bozuk.";
        }
        // A missing or non-object ErpLicensing section makes every key lookup null, which passes.
        var erpLicensing = Yonerge(root, "ErpLicensing") as JsonObject;

        foreach (var alan in new[] { "ApiKey", "LicenseKey" })
        {
            var node = Yonerge(erpLicensing, alan);
            // Metin değilse (dizi/sayı/bool) JSON karşılığı dolu sayılır.
            var value = node is JsonValue dogrudan && dogrudan.TryGetValue<string>(out var metin)
                ? metin
                : node?.ToJsonString();
            // Null, empty and whitespace values count as empty; for example a number 0 becomes "0"
            // and stops the install.
            if (string.IsNullOrWhiteSpace(value)) continue;

            return "Paketteki appsettings.json" +
                   $" ErpLicensing:{alan} BOŞ DEĞİL — paket lisans sırrı taşıyor" +
                   " (Y-413). Kurulum durduruldu; doğru paketi edinin.";
        }

        return null;
    }

    /// <summary>Büyük/küçük harf duyarsız alan oku.</summary>
    /// <param name="o">Konfigürasyon nesnesi — <c>null</c> ise <c>null</c>.</param>
    /// <param name="ad">JSON alan adı.</param>
    internal static JsonNode? Yonerge(JsonObject? o, string ad)
    {
        if (o is null) return null;

        // Matching ignores case, like .NET configuration keys; with duplicate keys differing only
        // in case, the first one wins.
        foreach (var kvp in o)
        {
            if (kvp.Key.Equals(ad, StringComparison.OrdinalIgnoreCase))
                return kvp.Value;
        }
        return null;
    }
}
