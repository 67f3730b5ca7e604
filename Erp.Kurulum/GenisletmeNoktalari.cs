/*
 * Declares a package-content record and three interfaces. The interfaces cover service lookup and
 * control by name, closing processes by name within folders, and saving or deleting scheduled
 * tasks given as XML.
 */
namespace Erp.Kurulum;

public sealed record PaketIcerigi(IReadOnlyList<string> Dosyalar, Func<string, string> MetinOku);

public interface IServisYoneticisi
{
    bool Var(string ad);
    string? GorunenAddanAnahtar(string gorunenAd);
    string? BinYolu(string ad);
    bool Calisiyor(string ad);
    void Durdur(string ad);
    void KurVeyaGuncelle(string ad, string bin, string gorunenAd, string aciklama);
    void Baslat(string ad);
    void Sil(string ad);
}

/// <summary>Hedef klasörlerden çalışan süreçleri kapatır.</summary>
public interface ISurecYoneticisi
{
    int Sonlandir(string surecAdi, IEnumerable<string> klasorler);
}

public interface IGorevZamanlayici
{
    void Kaydet(string ad, string xml);
    bool Sil(string ad);
}
