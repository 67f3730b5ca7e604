using System.Globalization;
using System.Net;
using System.Runtime.Versioning;

namespace TcmbKur.App.Setup;

/// <summary>
/// Erişim kapsamı — yalnız sunucu makinesi (<c>loopback</c>) ya da yerel ağ (LAN).
/// <c>--urls</c> değerlerini ayrıştırır, üretir ve komut satırında değiştirir.
/// </summary>
public static class ErisimKapsami
{
    public const int VarsayilanPort = 5230;

    private const string UrlsBayragi = "--urls=";

    /// <summary><c>--urls</c> değerini <c>;</c> ve <c>,</c> ile parçalar; boş parçalar atılır.</summary>
    public static string[] Parcala(string? urls) =>
        (urls ?? "")
        .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>URL'nin konak kısmı; köşeli parantezli IPv6 konak parantezsiz döner.</summary>
    public static string Konak(string url)
    {
        var semaAyiraci = url.IndexOf("://", StringComparison.Ordinal);
        var govde = semaAyiraci < 0 ? url : url[(semaAyiraci + 3)..];
        var dilim = govde.IndexOf('/');
        if (dilim >= 0)
        {
            govde = govde[..dilim];
        }

        if (govde.StartsWith('['))
        {
            var kapanan = govde.IndexOf(']');
            // An unclosed bracket is stripped from both ends rather than being cut at a missing
            // index.
            return kapanan > 0 ? govde[1..kapanan] : govde.Trim('[', ']');
        }

        var ikiNokta = govde.LastIndexOf(':');
        return ikiNokta > 0 ? govde[..ikiNokta] : govde;
    }

    /// <summary>"Tüm arayüzleri dinle" anlamındaki konaklar (<c>+</c>, <c>*</c>, <c>0.0.0.0</c>, <c>::</c>).</summary>
    public static bool JokerKonak(string konak) =>
        konak is "+" or "*" or "0.0.0.0" or "::" or "[::]";

    /// <summary><c>localhost</c> ya da loopback IP adresi.</summary>
    public static bool YerelKonak(string konak) =>
        !string.IsNullOrWhiteSpace(konak)
        && (konak.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || IPAddress.TryParse(konak, out var ip) && IPAddress.IsLoopback(ip));

    /// <summary>İlk URL'deki port. Port yoksa ya da geçersizse şemaya göre 80 / 443;
    /// hiç URL yoksa <see cref="VarsayilanPort"/>.</summary>
    /// <param name="urls"><c>--urls</c> değeri.</param>
    public static int Port(string urls)
    {
        var ilk = Parcala(urls).FirstOrDefault();
        if (ilk is null)
        {
            return VarsayilanPort;
        }

        var semaAyiraci = ilk.IndexOf("://", StringComparison.Ordinal);
        var govde = semaAyiraci < 0 ? ilk : ilk[(semaAyiraci + 3)..];
        var dilim = govde.IndexOf('/');
        if (dilim >= 0)
        {
            govde = govde[..dilim];
        }

        var kapanan = govde.LastIndexOf(']');   // IPv6 konağın sonu
        var ikiNokta = govde.LastIndexOf(':');  // port ayırıcı
        // NumberStyles.None rejects signs and spaces, and out-of-range values also fall through to
        // the scheme default.
        if (ikiNokta > kapanan && ikiNokta >= 0
            && int.TryParse(govde[(ikiNokta + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var p)
            && GecerliPort(p))
        {
            return p;
        }

        return ilk.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? 443 : 80;
    }

    /// <summary>TCP port aralığı (1–65535).</summary>
    public static bool GecerliPort(int port) => port is >= 1 and <= 65535;

    /// <summary><c>Urls</c> değerinden kapsamı çözer: yerel olmayan bir konak varsa
    /// <see cref="ErisimTuru.YerelAg"/>, aksi halde (boş değer dahil)
    /// <see cref="ErisimTuru.YalnizSunucu"/>.</summary>
    public static ErisimTuru Coz(string? urls)
    {
        var parcalar = Parcala(urls);
        if (parcalar.Length == 0)
        {
            return ErisimTuru.YalnizSunucu;
        }

        return parcalar.Any(p => !YerelKonak(Konak(p))) ? ErisimTuru.YerelAg : ErisimTuru.YalnizSunucu;
    }

    /// <summary>Kapsam ve porttan <c>Urls</c> değeri. Geçersiz port yerine
    /// <see cref="VarsayilanPort"/> kullanılır.</summary>
    public static string Url(ErisimTuru tur, int port)
    {
        var p = GecerliPort(port) ? port : VarsayilanPort;
        return tur == ErisimTuru.YerelAg
            ? string.Create(CultureInfo.InvariantCulture, $"http://+:{p}")
            : string.Create(CultureInfo.InvariantCulture, $"http://127.0.0.1:{p}");
    }

    /// <summary>Kapsam adını çözer (<c>ag</c>, <c>lan</c>, <c>loopback</c>, <c>sunucu</c> …);
    /// tanınmıyorsa <c>null</c>.</summary>
    public static ErisimTuru? TurCoz(string? ad) =>
        (ad ?? "").Trim().ToLowerInvariant() switch
        {
            "ag" or "yerelag" or "network" or "yerel-ag" or "lan" => ErisimTuru.YerelAg,
            "loopback" or "sunucu" or "yalniz" or "yalnizsunucu" or "yalniz-sunucu" or "local" => ErisimTuru.YalnizSunucu,
            _ => null,
        };

    /// <summary>Kapsam ve mevcut <paramref name="urls"/> değerinden yeni <c>Urls</c> değeri.
    /// Kapsam tanınmazsa mevcut adresler <c>;</c> ile birleştirilir (yoksa yalnız sunucu
    /// varsayılanı); tanınırsa mevcut port korunur.</summary>
    public static string Cozumle(string? urls, string? kapsam)
    {
        var tur = TurCoz(kapsam);
        var varKonaklar = Parcala(urls).Length > 0;
        if (tur is null)
        {
            // An unrecognized scope rejoins the existing list, so `a,b` comes back as `a;b`.
            return varKonaklar
                ? string.Join(';', Parcala(urls))
                : Url(ErisimTuru.YalnizSunucu, VarsayilanPort);
        }

        return Url(tur.Value, varKonaklar ? Port(urls) : VarsayilanPort);
    }

    /// <summary>Yoklama için adres: joker konak <c>127.0.0.1</c> olur, IPv6 konak köşeli
    /// paranteze alınır.</summary>
    public static string YoklamaAdresi(string? urls)
    {
        var ilk = Parcala(urls).FirstOrDefault();
        if (ilk is null)
        {
            return Url(ErisimTuru.YalnizSunucu, VarsayilanPort);
        }

        var sema = ilk.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "https" : "http";
        var konak = Konak(ilk);
        var yoklamaKonagi = JokerKonak(konak) ? "127.0.0.1" : konak.Contains(':') ? $"[{konak}]" : konak;
        return string.Create(CultureInfo.InvariantCulture, $"{sema}://{yoklamaKonagi}:{Port(urls)}");
    }

    /// <summary>Komut satırındaki <c>--urls=</c> değeri; çevreleyen tırnaklar atılır.
    /// Bayrak yoksa ya da değer boşsa <c>null</c>.</summary>
    public static string? UrlsCoz(string binYolu)
    {
        var (bayrak, degerSonu) = UrlsAralik(binYolu);
        if (bayrak < 0)
        {
            return null;
        }

        // Takes the text between the end of the flag and the end of the value span.
        var listesi = binYolu.Substring(bayrak + UrlsBayragi.Length, degerSonu - (bayrak + UrlsBayragi.Length)).Trim();
        if (listesi.Length >= 2 && listesi[0] == '"' && listesi[^1] == '"')
        {
            listesi = listesi[1..^1].Trim();
        }

        return listesi.Length == 0 ? null : listesi;
    }

    /// <summary>Komut satırındaki <c>--urls=</c> değerini değiştirir, bayrak yoksa sona ekler.
    /// Boşluk içeren değer tırnaklanır; yeni değer boşsa komut satırı olduğu gibi döner.</summary>
    /// <param name="yeniUrls">Yeni <c>--urls</c> değeri (örn. <c>http://+:5230</c>).</param>
    public static string UrlsDegistir(string? binPath, string yeniUrls)
    {
        var taban = (binPath ?? "").Trim();
        var yeni = (yeniUrls ?? "").Trim();
        if (yeni.Length == 0)
        {
            return taban;
        }

        // Quoting keeps a value that contains spaces as one argument, which UrlsAralik then reads
        // back whole.
        var deger = UrlsBayragi + (yeni.Any(char.IsWhiteSpace) ? $"\"{yeni}\"" : yeni);
        var (bayrak, degerSonu) = UrlsAralik(taban);
        if (bayrak < 0)
        {
            return taban.Length == 0 ? deger : taban + " " + deger;
        }

        return taban[..bayrak] + deger + taban[degerSonu..];
    }

    /// <summary>Tırnak dışındaki ilk <c>--urls=</c> bayrağının başlangıcı ve değerin bitişi;
    /// bayrak yoksa <c>(-1, -1)</c>.</summary>
    private static (int Bayrak, int DegerSonu) UrlsAralik(string metin)
    {
        metin ??= "";
        var tirnakIcinde = false;
        for (var i = 0; i < metin.Length; i++)
        {
            if (metin[i] == '"')
            {
                tirnakIcinde = !tirnakIcinde;
                continue;
            }

            // A `--urls=` inside a quoted span, such as a quoted path, is ignored because the
            // quote toggle is on. Matching ignores case.
            if (tirnakIcinde || !metin.AsSpan(i).StartsWith(UrlsBayragi, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var konum = i + UrlsBayragi.Length;
            // A quoted value ends just after its closing quote; with no closing quote it runs to
            // the end of the text.
            if (konum < metin.Length && metin[konum] == '"')
            {
                var kapanan = metin.IndexOf('"', konum + 1);
                return (i, kapanan < 0 ? metin.Length : kapanan + 1);
            }

            // An unquoted value ends at the first whitespace, so `--urls=a;b --x` yields the span
            // `--urls=a;b`.
            while (konum < metin.Length && !char.IsWhiteSpace(metin[konum]))
            {
                konum++;
            }

            return (i, konum);
        }

        return (-1, -1);
    }
}
