using System.Text.Json;
using System.Text.Json.Nodes;
using Erp.Kurulum;
using TcmbKur.App.Setup;

namespace TcmbKur.Kurulum;

/// <summary>
/// Panelin kapsamını (<c>--erisim ag|sunucu</c>) seçer ve diline çevirir.
/// </summary>
/// <remarks>
/// Seçim sırası: <b>açık seçim → mevcut servis kaydı → kurulum kaydı →
/// varsayılan</b>.
/// </remarks>
public static class ErisimSecimi
{
    /// <summary>Açık seçeneğin adı — yalnız hata iletisinde anılır.</summary>
    public const string AcikSecim = "--erisim";

    /// <summary>Kaynak: mevcut <c>erp-tcmbkur.exe</c> kaydındaki <c>--urls</c>.</summary>
    public const string ServisKaydi = "servis kaydı";

    /// <summary>Kaynak: daha önce yazılmış <c>kurulum.json</c>.</summary>
    public const string KurulumKaydi = "kurulum kaydı";

    /// <summary>Kaynak yok — varsayılan uygulanıyor.</summary>
    public const string Varsayilan = "varsayılan";

    /// <summary>Kapsamın kayıt ve insan dilindeki adı — defter sözleşmesi.</summary>
    public static string Ad(ErisimTuru tur) => tur == ErisimTuru.YerelAg ? "ag" : "sunucu";

    /// <summary>Kapsamın Türkçe karşılığı — çıktı iletileri için.</summary>
    public static string Etiket(ErisimTuru tur) =>
        tur == ErisimTuru.YerelAg ? "yerel ağ" : "yalnız bu sunucu";

    /// <summary>
    /// Panelin dinleyeceği kapsamı seçer; seçimin nereden geldiğini de verir.
    /// </summary>
    /// <param name="acikSecim">Yöneticinin açıkça verdiği seçim (<c>null</c> = yok).</param>
    /// <param name="eskiBinPath">Mevcut servis kaydının ikilik yolu (<c>null</c> = yok).</param>
    /// <param name="kayitJson">Daha önce yazılmış <c>kurulum.json</c> içeriği (<c>null</c> = yok).</param>
    /// <remarks>
    /// Karar verilen dış bilgiden (açık seçim → mevcut servis kaydı → kurulum kaydı)
    /// gelir; hiçbiri yoksa dar varsayılana düşülür.
    /// </remarks>
    public static Bulgu Sec(ErisimTuru? acikSecim, string? eskiBinPath, string? kayitJson)
    {
        // An explicit choice always wins, even over an existing service; this is how an
        // administrator widens or narrows the panel on reinstall.
        if (acikSecim is { } secim) return new Bulgu(secim, AcikSecim);

        // The old service's --urls is checked before kurulum.json because it describes what is
        // actually running; a stale record file must not override it.
        var eskiDinleme = ErisimKapsami.UrlsCoz(eskiBinPath);

        // Any --urls value found decides the scope, even if kurulum.json says otherwise; a null
        // binPath or no --urls falls through.
        if (eskiDinleme != null)
            return new Bulgu(ErisimKapsami.Coz(eskiDinleme), ServisKaydi);

        // A missing, blank, non-object or malformed record yields null here, so a damaged
        // kurulum.json silently falls back to the default.
        if (KayittanKapsam(kayitJson) is { } kaydi)
            return new Bulgu(kaydi, KurulumKaydi);

        // With no outside evidence the narrow scope is chosen, so a fresh install never exposes
        // the panel to the network on its own.
        return new Bulgu(ErisimTuru.YalnizSunucu, Varsayilan);
    }

    /// <summary>
    /// Daha önce yazılmış <c>kurulum.json</c>'daki Kapsam alanı; yoksa ya da okunamıyorsa <c>null</c>.
    /// </summary>
    /// <param name="json">Defter içeriği.</param>
    public static ErisimTuru? KayittanKapsam(string? json)
    {
        // Null, empty and whitespace-only content count as no record, without attempting a parse.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject nesne) return null;
            // The field must be a JSON string; a number, array or object under Kapsam is treated
            // as absent rather than an error.
            if (nesne[TcmbKurProfili.KapsamAlani] is not JsonValue { } deger
                || !deger.TryGetValue<string>(out var literal))
                return null;

            // An unrecognised literal gives null from TurCoz, so Sec moves on to the default.
            return ErisimKapsami.TurCoz(literal);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Kapsam seçiminin sonucu — yönerge metni kaynaktan da bilgi verir.</summary>
    /// <param name="Tur">Seçilen kapsam.</param>
    /// <param name="Kaynak">
    /// Seçimin geldiği yer: <see cref="AcikSecim"/>, <see cref="ServisKaydi"/>,
    /// <see cref="KurulumKaydi"/> ya da <see cref="Varsayilan"/>.
    /// </param>
    public sealed record Bulgu(ErisimTuru Tur, string Kaynak)
    {
        /// <summary>
        /// Mevcut kurulumdan (servis kaydı ya da kurulum kaydı) geldiyse <c>true</c> —
        /// yönergeye <c>(mevcut kapsam korundu)</c> düşer.
        /// </summary>
        /// <remarks>
        /// <see cref="AcikSecim"/> ve <see cref="Varsayilan"/> için <c>false</c>.
        /// </remarks>
        public bool Korundu =>
            Kaynak is not (AcikSecim or Varsayilan);
    }
}
