using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Erp.Kurulum;

/// <summary>
/// Bir ürünü kurarken/kaldırırken çerçevenin bilmesi gereken tüm bilgi.
///
/// Yeni bir ürün eklemek = bunun bir örneğini tanımlamak. Mantık yazmak gerekmez; yalnız
/// aşağıdaki değerler ürüne özeldir. Bir ürün özel bir işe ihtiyaç duyarsa
/// (<see cref="Erp.Kurulum.KancaNotu"/>) bunu yalnız o anları besleyerek yapar; dosya
/// kopyalamaz, serviste süreç başlatmaz.
/// </summary>
public sealed record UrunProfili
{
    /// <summary>Kısa teknik ad. Paket adı, görev adı ve log etiketi bundan türer; harf/rakam olmalı.</summary>
    public required string UrunKodu { get; init; }

    /// <summary>İnsanların gördüğü ürün adı.</summary>
    public required string UrunAdi { get; init; }

    /// <summary>Uzantısız çalıştırılabilir adı (örn. <c>Erp.Nusha.Ajan</c>).</summary>
    public required string UygulamaAdi { get; init; }

    public string UygulamaExe => UygulamaAdi + ".exe";

    /// <summary>Sarmalayıcının adı (örn. <c>Erp.Nusha.Ajan.Kurulum.exe</c>).</summary>
    public required string KurulumExeAdi { get; init; }

    /// <summary>Windows servisinin adı. ERP, varsayılan örneği bu adla arar.</summary>
    public required string VarsayilanServis { get; init; }

    /// <summary>Hizmetler ekranındaki görünen ad. Boşsa servis adı kullanılır.</summary>
    public string? VarsayilanGorunenAd { get; init; }

    public required string VarsayilanKlasor { get; init; }

    public required int VarsayilanPort { get; init; }

    /// <summary>Boşsa kurulum URL üretmez (ör. yazıcı kuyruğu olarak çalışan uygulamalarda).</summary>
    public string? VarsayilanKonak { get; init; } = "0.0.0.0";

    public required string Aciklama { get; init; }

    /// <summary>Özet penceresinin üstünde görünür.</summary>
    public string? Baslik { get; init; }

    /// <summary>Tarayıcıda açılacak sihirbaz/yönetim yolu.</summary>
    public string SihirbazYolu { get; init; } = "/kurulum";

    /// <summary>
    /// Paketi <b>açarken</b> panelin de açılması gerekir mi?
    /// </summary>
    public bool GuncellemedePanelAc { get; init; }

    public string SonrakiAdim { get; init; } =
        "açılan ekranda bağlantı bilgileri ve yönetici hesabı sorulacak.";

    /// <summary>Onay ekranında «şunlara dokunulmaz» satırı.</summary>
    public string KorunanVeri { get; init; } = "ayarlar ve veritabanı";

    /// <summary>Program dosyaları silinince servis bulunamazsa gösterilir.</summary>
    public string? YardimNotu { get; init; }

    /// <summary>
    /// Paket dosyasının, içinde durduğu derlemedeki kaynak adı. Boşsa
    /// <c>&lt;UrunAdi&gt;.Kurulum.payload.zip</c>.
    /// </summary>
    public string? PaketKaynakAdi { get; init; }

    /// <summary>
    /// With no explicit name, the default is built from UrunAdi, not UrunKodu: a product named
    /// "Ajan" looks for "Ajan.Kurulum.payload.zip".
    /// </summary>
    public string PaketKaynakAdiEtkin => PaketKaynakAdi ?? $"{UrunAdi}.Kurulum.payload.zip";

    /// <summary>
    /// Paketi içeren derleme. Çağıran taraf <c>typeof(Anchor).Assembly</c> ile verir.
    /// </summary>
    public Assembly? PaketDerlemesi { get; init; }

    /// <summary>Özet ve açılış satırındaki sürüm. Boşsa derleme bilgisinden türetilir.</summary>
    public string? PaketSurumu { get; init; }

    public string GuncelleyiciAyarDosyasi { get; init; } = "ayarlar.json";

    /// <summary>
    /// The task name comes from UrunKodu, so products with different codes do not overwrite each
    /// other's scheduled updater task.
    /// </summary>
    public string GuncelleyiciGorevAdi => "ERP Update " + UrunKodu;

    /// <summary>
    /// The order is an explicit PaketSurumu, then the package assembly's informational version,
    /// then the entry assembly's version; if none is found, null goes to Sadelestir.
    /// </summary>
    public string SurumEtkin => Surum.Sadelestir(PaketSurumu
        ?? (PaketDerlemesi ?? Assembly.GetEntryAssembly())
            ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion);

    // -------------------------------------------------------------------
    // Değiştirme (upgrade)
    // -------------------------------------------------------------------

    public IReadOnlyList<string> KorunanDosyalar { get; init; } =
        new[] { "appsettings.Production.json" };

    /// <summary>
    /// Decides whether local JSON settings files are carried over during an upgrade.
    /// </summary>
    public bool YerelJsonKorunur { get; init; } = true;

    public IReadOnlyList<string> KorunanKlasorler { get; init; } =
        new[] { "keys", "App_Data", "logs" };

    /// <summary>
    /// These file names must not ship inside the package, because otherwise the replacement could
    /// overwrite the environment settings kept on disk.
    /// </summary>
    public IReadOnlyList<string> PaketteYasakDosyalar { get; init; } =
        new[] { "appsettings.Production.json", "appsettings.Development.json" };

    public IReadOnlyList<string> BosOlmasiGerekenBaglantilar { get; init; }
        = Array.Empty<string>();

    /// <summary>Paketin içeriği paketten çıkarılır çıkarılmaz denetlenir.</summary>
    public Func<PaketIcerigi, string?>? PaketDenetimi { get; init; }

    public GuncelleyiciTuru Guncelleyici { get; init; } = GuncelleyiciTuru.PaketBolumu;

    public string GuncellemeSaati { get; init; } = "03:30";

    /// <summary>
    /// Yalnız <see cref="GuncelleyiciTuru.PaketBolumu"/> için: güncellemeyi uygulayan çalıştırılabilir dosyanın adı.
    /// </summary>
    public string UygulayiciExe { get; init; } = "Erp.Update.Applier.exe";

    /// <summary>Güncelleme görevinin komut satırı; güncelleme saatinden üretilir.</summary>
    public Func<string, string[]> GuncelleyiciKomutu { get; init; }
        = saat => new[] { "guncelleyici-kur", "--saat=" + saat };

    public Func<KurulumBaglami, string?>? DosyalarYazildi { get; init; }

    /// <summary>Özet ekranında gösterilen, sadece bu ürüne özel komut satırı seçenekleri.</summary>
    public IReadOnlyList<EkSecenek> EkSecenekler { get; init; } = Array.Empty<EkSecenek>();

    public Func<DinlemeBaglami, DinlemeKarari>? DinlemeKonagi { get; init; }

    /// <summary>
    /// Servis kurulup başlatıldıktan sonra bir kez çağrılır.
    /// </summary>
    public Func<DinlemeSonucu, KancaNotu?>? DinlemeAyarlandi { get; init; }

    public Func<BasariBaglami, IEnumerable<string>>? BasariSatirlari { get; init; }

    public Func<KaldirmaBaglami, KancaNotu?>? Kaldirildi { get; init; }

    /// <summary>
    /// Örnek veri kopyalaması açıksa, ürününkinin ayarlanacağı yapılandırma anahtarı —
    /// orada yazılı değer kopyalanacak konumu belirler; kendisini kopyalamaz.
    /// </summary>
    public string? OrnekVeriKlasoru { get; init; }

    /// <summary>
    /// Örnek veri ürüne özel ayarları.
    /// </summary>
    public Func<OrnekBaglami, IReadOnlyDictionary<string, string>?>? OrnekAyarlari { get; init; }

    /// <summary>
    /// Empty or whitespace-only values also fall back to the service name.
    /// </summary>
    public string GorunenAdEtkin => string.IsNullOrWhiteSpace(VarsayilanGorunenAd)
        ? VarsayilanServis : VarsayilanGorunenAd;

    public string BaslikEtkin => string.IsNullOrWhiteSpace(Baslik)
        ? $"{UrunAdi} kurulumu" : Baslik;

    /// <summary>
    /// Profil değerlerini denetler; ilk hatanın iletisini, hata yoksa <c>null</c> döndürür.
    /// </summary>
    public string? Denetle()
    {
        // The code also goes into the package name, the task name and the log tag, so only ASCII
        // letters and digits pass; for example "Nusha-2" is rejected because of the dash.
        if (string.IsNullOrWhiteSpace(UrunKodu)
            || UrunKodu.Any(c => !char.IsAsciiLetterOrDigit(c)))
            return "UrunKodu yalnız harf/rakam olmalı.";
        // UygulamaExe appends ".exe" itself, so an extension given here would yield a name like
        // "X.exe.exe".
        if (string.IsNullOrWhiteSpace(UygulamaAdi) || UygulamaAdi.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return "UygulamaAdi uzantısız olmalı.";
        if (string.IsNullOrWhiteSpace(VarsayilanServis)) return "VarsayilanServis boş olamaz.";
        // Zero and negative values are rejected too, so a port is always given explicitly.
        if (VarsayilanPort is < 1 or > 65535) return "VarsayilanPort 1-65535 olmalı.";
        // The same check as the built-in options is applied, so the profile default and a
        // command-line value follow one format.
        if (!Secenekler.SaatGecerliMi(GuncellemeSaati)) return "GuncellemeSaati SS:dd olmalı.";
        // The wizard path is added after the host and port, so it must start with '/' to form a
        // valid URL.
        if (!SihirbazYolu.StartsWith('/')) return "SihirbazYolu '/' ile başlamalı.";
        // Null means sample-data copying is off, so only a set value is checked; it must be a
        // whitespace-free configuration key and may not be "Kurulum:Ornek".
        if (OrnekVeriKlasoru is not null && (string.IsNullOrWhiteSpace(OrnekVeriKlasoru)
            || OrnekVeriKlasoru.Any(char.IsWhiteSpace)
            || OrnekVeriKlasoru.Trim().Equals("Kurulum:Ornek", StringComparison.OrdinalIgnoreCase)))
            return "OrnekVeriKlasoru boşluksuz bir yapılandırma anahtarı olmalı (ör. «Ajan:VeriKlasoru») ve «Kurulum:Ornek» olamaz.";
        foreach (var secenek in EkSecenekler)
        {
            if (string.IsNullOrWhiteSpace(secenek.Ad) || !secenek.Ad.StartsWith("--", StringComparison.Ordinal)
                || secenek.Ad.Any(char.IsWhiteSpace))
                return $"EkSecenek adı «--» ile başlamalı ve boşluk içermemeli: «{secenek.Ad}».";
            // The primary name is checked together with its aliases, so every spelling must be
            // free of clashes with built-in options and with the other extra options.
            foreach (var ad in secenek.TakmaAdlar.Prepend(secenek.Ad))
            {
                if (Secenekler.YerlesikMi(ad))
                    return $"EkSecenek «{ad}» yerleşik bir seçenekle çakışıyor.";
                // Eslesir can also match an alias, so this count also catches an option whose name
                // or alias repeats another option's name or alias; the option itself matches once,
                // so anything above one is a duplicate.
                if (EkSecenekler.Count(x => x.Eslesir(ad)) > 1)
                    return $"EkSecenek «{ad}» birden çok kez tanımlı.";
            }
        }
        // Checks stop at the first failure, so a profile with several errors shows them one at a
        // time.
        return null;
    }
}
