/*
 * Keeps service records in a list and logs calls as "verb:name" strings in Cagrilar, so callers
 * can check both state and order. Keys and display names match case-insensitively. KurVeyaGuncelle
 * updates in place when the key exists and otherwise refuses a new service that clashes with an
 * existing name.
 */
using System.Linq;

namespace Erp.Kurulum.Sahte;

/// <summary>Servis kayıtlarını bellekte tutan ve çağrıları kaydeden sahte servis yöneticisi.</summary>
public sealed class SahteScm : IServisYoneticisi
{
    public List<Kayit> Servisler { get; } = [];
    public List<string> Cagrilar { get; } = [];

    public sealed class Kayit
    {
        public required string Ad { get; init; }
        public required string Gorunen { get; set; }
        public required string Bin { get; set; }
        public bool Calisiyor { get; set; }
        public string Aciklama { get; set; } = "";
    }

    public SahteScm Ekle(string ad, string gorunen, string bin, bool calisiyor = true)
    {
        Servisler.Add(new Kayit { Ad = ad, Gorunen = gorunen, Bin = bin, Calisiyor = calisiyor });
        return this;
    }

    /// <summary>Profilin varsayılan servisi çalışır durumda kayıtlı bir yönetici üretir.</summary>
    public static SahteScm Canli(UrunProfili p, string klasor, int port) =>
        new SahteScm().Ekle(p.VarsayilanServis, p.GorunenAdEtkin,
            $"\"{Path.Combine(klasor, p.UygulamaExe)}\" --urls=http://127.0.0.1:{port} --environment Production");

    /// <summary>
    /// Returns the first match only, so a duplicate added through Ekle stays hidden behind the
    /// earlier record.
    /// </summary>
    private Kayit? Bul(string ad) => Servisler.FirstOrDefault(s => s.Ad.Equals(ad, StringComparison.OrdinalIgnoreCase));
    public Kayit? this[string ad] => Bul(ad);
    public bool Var(string ad) => Bul(ad) is not null;
    public string? GorunenAddanAnahtar(string gorunenAd) =>
        Servisler.FirstOrDefault(s => s.Gorunen.Equals(gorunenAd, StringComparison.OrdinalIgnoreCase))?.Ad;
    public string? BinYolu(string ad) => Bul(ad)?.Bin;
    /// <summary>
    /// An unknown name reports not running rather than throwing.
    /// </summary>
    public bool Calisiyor(string ad) => Bul(ad)?.Calisiyor is true;

    public void Durdur(string ad)
    {
        // The call is logged even when no such service exists.
        Cagrilar.Add("durdur:" + ad);
        var s = Bul(ad);
        if (s is not null) s.Calisiyor = false;
    }

    public void KurVeyaGuncelle(string ad, string bin, string gorunenAd, string aciklama)
    {
        var s = Bul(ad);
        // For an existing key only the binary path and description change; the display name and
        // running state are kept.
        if (s is not null)
        {
            Cagrilar.Add("guncelle:" + ad);
            s.Bin = bin;
            s.Aciklama = aciklama;
            return;
        }
        // A new key is blocked if its display name is already used, equals an existing key, or its
        // key equals an existing display name. The exception is thrown before anything is logged
        // or added.
        if (Servisler.Any(x => x.Gorunen.Equals(gorunenAd, StringComparison.OrdinalIgnoreCase) ||
                               x.Ad.Equals(gorunenAd, StringComparison.OrdinalIgnoreCase) ||
                               x.Gorunen.Equals(ad, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(ad + " kurulamadı (sc.exe 1078)");
        Cagrilar.Add("kur:" + ad);
        // A new record starts stopped because Calisiyor defaults to false.
        Servisler.Add(new Kayit { Ad = ad, Gorunen = gorunenAd, Bin = bin, Aciklama = aciklama });
    }

    public void Baslat(string ad)
    {
        Cagrilar.Add("baslat:" + ad);
        var s = Bul(ad);
        if (s is not null) s.Calisiyor = true;
    }

    public void Sil(string ad)
    {
        Cagrilar.Add("sil:" + ad);
        // Removes every record with that key, duplicates included, and logs even when none
        // existed.
        Servisler.RemoveAll(s => s.Ad.Equals(ad, StringComparison.OrdinalIgnoreCase));
    }
}
