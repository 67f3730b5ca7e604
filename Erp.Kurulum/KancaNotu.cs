namespace Erp.Kurulum;

/// <summary>Bir kanca notu: metin + uyarı mı bilgisi.</summary>
public sealed record KancaNotu(string Metin, bool Uyari = false);

/// <summary>Dinleme adımı için bağlam; Guncelleme mevcut kurulumun güncellendiğini belirtir.</summary>
public sealed record DinlemeBaglami(
    UrunProfili Profil,
    Secenekler Secenekler,
    string? EskiBin,
    int? EskiPort,
    int Port,
    string KayitJson,
    bool Guncelleme);

/// <summary>Dinleme kararı: kanalın başlatılacağı konak ve isteğe bağlı not.</summary>
public sealed record DinlemeKarari(string Konak)
{
    /// <summary>
    /// Optional note for the listening decision. It is not a constructor parameter, so it can only
    /// be set in an object initializer or a with expression, and it stays null when omitted. It
    /// also takes part in record equality, so two decisions for the same host differ if their notes
    /// differ.
    /// </summary>
    public string? Not { get; init; }
    /// <summary>Kayda eklenecek ek alanlar.</summary>
    public IReadOnlyDictionary<string, string>? KayitAlanlari { get; init; }
}

/// <summary>Dinleme adımı sonucu.</summary>
public sealed record DinlemeSonucu(
    UrunProfili Profil,
    Secenekler Secenekler,
    int? EskiPort,
    int Port,
    string Konak,
    string DinlemeAdresi);

/// <summary>Başarılı kurulum için bağlam.</summary>
public sealed record BasariBaglami(
    UrunProfili Profil,
    Secenekler Secenekler,
    int Port,
    string Konak,
    string Adres,
    bool IlkKurulum);

/// <summary>Kaldırma kancaları için bağlam — hangi kurulumun kaldırıldığı bilgisi.</summary>
public sealed record KaldirmaBaglami(
    UrunProfili Profil,
    Secenekler Secenekler,
    string? EskiBin);

/// <summary>Örnek veri ayarları için bağlam — verinin kopyalanacağı kurulum.</summary>
public sealed record OrnekBaglami(
    UrunProfili Profil,
    Secenekler Secenekler,
    string Klasor);
