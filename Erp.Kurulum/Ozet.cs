namespace Erp.Kurulum;

public enum GuncelleyiciTuru
{
    Yok,
    PaketBolumu,
    UygulamaKomutu,
}

/// <summary>Çıkış kodu.</summary>
public static class CikisKodu
{
    public const int Tamam = 0;
    public const int Hata = 1;
    /// <summary>
    /// Values are distinct process exit codes, so callers and scripts can tell failure kinds apart.
    /// </summary>
    public const int GecersizSecenek = 2;
    public const int SaglikDogrulanamadi = 3;
    public const int Cakisma = 4;
    public const int PaketSirTasiyor = 5;
}

/// <summary>
/// Kurulum çalışırken değişmeyen ve tüm işlemlerin okuduğu değerler.
/// </summary>
public sealed record KurulumBaglami(UrunProfili Profil, Secenekler Secenekler, string Klasor, bool Guncelleme);
