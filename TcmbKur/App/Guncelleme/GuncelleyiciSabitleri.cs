namespace TcmbKur.App.Guncelleme;

/// <summary>
/// Güncelleyicinin TCMB Kur sabitleri.
/// </summary>
public static class GuncelleyiciSabitleri
{
    /// <summary>Ürün kodu.</summary>
    public const string UrunKodu = "TCMBKUR";

    /// <summary>Görev zamanlayıcı görevi.</summary>
    public const string GorevAdi = "ERP Update TCMBKUR";

    /// <summary>Güncelleme uygulayıcısının exe adı.</summary>
    public const string UygulayiciExe = "Erp.Update.Applier.exe";

    /// <summary>Uygulamanın kendisi.</summary>
    public const string UygulamaExe = "TcmbKur.App.exe";

    /// <summary>
    /// Uygulayıcının günlük dosyası örüntüsü.
    /// </summary>
    public const string GunlukDeseni = "uygulayici-*.log";
}
