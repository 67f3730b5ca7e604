/*
 * Turns the installer's command-line arguments into an immutable options record. Defaults come
 * from the product profile, and each recognised option replaces one field through a `with` copy.
 * The first missing, invalid or unknown value returns the options parsed so far, with only `Hata`
 * set. Values for the profile's extra options are collected separately and attached only when
 * parsing succeeds. The help text is built from the same profile, so its defaults and extra
 * options match what the parser accepts.
 */
namespace Erp.Kurulum;

using System.Globalization;
using System.Text;

/// <summary>
/// Kurulum yardımcısına verilen komut satırı seçenekleri.
///
/// Seçenek vermeden (ya da yalnız klasörle) çalıştırmak beklenen KURULUM YOLUDUR.
/// </summary>
public sealed record Secenekler(
    string Klasor,
    string ServisAdi,
    int BaslangicPortu,
    string GuncellemeSaati,
    bool Sessiz,
    bool TarayiciYok,
    bool GuncelleyiciYok,
    bool Yardim,
    string? Hata)
{
    /// <summary>Klasör komut satırından geldi mi? Gelmediyse, eski kurulumun klasörü SONRA ele alınır.</summary>
    public bool KlasorVerildi { get; init; }

    /// <summary>Port komut satırından geldi mi? Gelmediyse güncellemede servisin portu korunur.</summary>
    public bool PortVerildi { get; init; }

    /// <summary>Kurulum yerine kaldırma istendi mi (<c>--kaldir</c>).</summary>
    public bool Kaldir { get; init; }

    /// <summary>Profilin ek seçeneklerine verilen değerler, seçeneğin <see cref="EkSecenek.Ad"/>ı ile.</summary>
    public IReadOnlyDictionary<string, string> EkDegerler { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Yerleşik seçeneklerin tüm yazılışları.</summary>
    private static readonly string[] YerlesikAdlar =
    [
        "--klasor", "--hedef", "-k", "--servis", "-s", "-p", "--port", "--guncelleme-saati",
        "--sessiz", "-q", "--tarayici-yok", "--guncelleyici-yok", "--kaldir",
        "--yardim", "-h", "/h", "-?", "/?",
    ];

    /// <summary>Bu yazılış yerleşik bir seçenek mi? Büyük/küçük harf duyarsız.</summary>
    public static bool YerlesikMi(string ad) => YerlesikAdlar.Contains(ad, StringComparer.OrdinalIgnoreCase);

    /// <summary>Ek seçeneğin değeri; verilmediyse null.</summary>
    public string? EkDeger(string ad) => EkDegerler.TryGetValue(ad, out var deger) ? deger : null;

    /// <summary>
    /// Builds the starting point for parsing from the profile. All flags are false, and
    /// `KlasorVerildi`, `PortVerildi` and `Kaldir` keep their false initialisers, so a caller can
    /// tell a default from a value that was actually passed.
    /// </summary>
    public static Secenekler Varsayilan(UrunProfili p) => new(
        Klasor: p.VarsayilanKlasor,
        ServisAdi: p.VarsayilanServis,
        BaslangicPortu: p.VarsayilanPort,
        GuncellemeSaati: p.GuncellemeSaati,
        Sessiz: false,
        TarayiciYok: false,
        GuncelleyiciYok: false,
        Yardim: false,
        Hata: null);

    public static Secenekler Coz(string[] args, UrunProfili p)
    {
        // Parsing starts from the defaults, so any option not given keeps its default value;
        // KlasorVerildi and PortVerildi stay false, which lets an existing installation's
        // folder and port be kept later.
        var sonuc = Varsayilan(p);
        // The keys are the extra options' `Ad`, compared case-insensitively like `EkDegerler`
        // itself. A repeated option overwrites its earlier value.
        var ekDegerler = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Consumes the following argument only if it does not start with '-' or '/', and
            // advances `i` so the loop skips it. Otherwise it returns null, which every caller
            // turns into an error. For example, "-p -5" and "--klasor" as the last argument both
            // fail.
            string Sonraki()
            {
                if (i + 1 < args.Length && !args[i + 1].StartsWith('-') && !args[i + 1].StartsWith('/'))
                    return args[++i];
                return null!;
            }

            // Matching uses the lower-cased form, so "--KLASOR" works, but error messages echo
            // `arg` as it was typed. A repeated built-in option keeps its last value.
            switch (arg.ToLowerInvariant())
            {
                case "--klasor" or "--hedef" or "-k":
                    var klasor = Sonraki();
                    if (string.IsNullOrWhiteSpace(klasor))
                        return sonuc with { Hata = $"{arg} için bir klasör yolu bekleniyor." };
                    sonuc = sonuc with { Klasor = klasor, KlasorVerildi = true };
                    break;
                case "--servis" or "-s":
                    var servis = Sonraki();
                    if (string.IsNullOrWhiteSpace(servis))
                        return sonuc with { Hata = $"{arg} için bir servis adı bekleniyor." };
                    sonuc = sonuc with { ServisAdi = servis };
                    break;
                case "-p" or "--port":
                    // `int.TryParse` fails on the null from `Sonraki`, so a missing value and a
                    // non-number give the same message. "-p 8080" is accepted; "-p 0" and "-p
                    // 70000" are rejected by the range check.
                    if (!int.TryParse(Sonraki(), out var port) || port is < 1 or > 65535)
                        return sonuc with { Hata = $"{arg} için 1-65535 arasında bir port bekleniyor." };
                    sonuc = sonuc with { BaslangicPortu = port, PortVerildi = true };
                    break;
                case "--guncelleme-saati":
                    var saat = Sonraki();
                    // A missing value arrives as null and is rejected by `SaatGecerliMi`. "03:20"
                    // passes, while "25:00" and "abc" fail.
                    if (!SaatGecerliMi(saat))
                        return sonuc with { Hata = $"{arg} için SS:DD biçiminde bir saat bekleniyor (örnek: 03:20)." };
                    sonuc = sonuc with { GuncellemeSaati = saat };
                    break;
                case "--sessiz" or "-q":
                    sonuc = sonuc with { Sessiz = true };
                    break;
                case "--tarayici-yok":
                    sonuc = sonuc with { TarayiciYok = true };
                    break;
                case "--guncelleyici-yok":
                    sonuc = sonuc with { GuncelleyiciYok = true };
                    break;
                case "--kaldir":
                    sonuc = sonuc with { Kaldir = true };
                    break;
                // Asking for help does not stop parsing, so a later unknown option still produces
                // `Hata`.
                case "--yardim" or "-h" or "/h" or "-?" or "/?":
                    sonuc = sonuc with { Yardim = true };
                    break;
                default:
                    // The profile's extra options are matched here; any other argument, including a
                    // bare path without --klasor, ends parsing with an error.
                    var ek = p.EkSecenekler.FirstOrDefault(x => x.Eslesir(arg));
                    if (ek is null)
                        return sonuc with { Hata = "Bilinmeyen seçenek: " + arg };
                    // An option that takes no value is stored as an empty string, so `EkDeger`
                    // returns "" for it rather than null and its presence can still be detected.
                    var deger = "";
                    if (ek.DegerAlir)
                    {
                        deger = Sonraki();
                        if (string.IsNullOrWhiteSpace(deger))
                            return sonuc with { Hata = $"{arg} için {ek.DegerAdi} bekleniyor." };
                        // `Dogrula` returns an error message, or null when the value is
                        // acceptable. A non-null message is prefixed with the option as typed.
                        if (ek.Dogrula?.Invoke(deger) is { } mesaj)
                            return sonuc with { Hata = $"{arg}: {mesaj}" };
                    }
                    ekDegerler[ek.Ad] = deger;
                    break;
            }
        }

        // Reached only when no error occurred, so an options record that carries `Hata` has an
        // empty `EkDegerler`.
        return sonuc with { EkDegerler = ekDegerler };
    }

    /// <summary>"SS:DD" — iki haneli saat ve dakika.</summary>
    public static bool SaatGecerliMi(string? deger) =>
        deger is not null && TimeOnly.TryParseExact(deger, "HH:mm",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    /// <summary>Yardım metni: varsayılanlar, ek seçenekler ve not profilden gelir.</summary>
    public static string YardimMetni(UrunProfili p)
    {
        var ekler = new StringBuilder();
        foreach (var ek in p.EkSecenekler)
        {
            // Multi-line descriptions are split on '\n'; the `TrimEnd`/`Trim` calls below also
            // drop any '\r'.
            var satirlar = ek.Aciklama.Split('\n');
            var baslik = ek.DegerAlir ? $"{ek.Ad} {ek.DegerAdi}" : ek.Ad;
            // The padding aligns descriptions: 2 spaces of indent, a 22-column title and 1 space
            // put the text at column 25, which is why continuation lines get 25 spaces.
            ekler.Append("\n  ").Append(baslik.PadRight(22)).Append(' ').Append(satirlar[0].TrimEnd());
            foreach (var satir in satirlar.Skip(1))
                ekler.Append('\n').Append(' ', 25).Append(satir.Trim());
        }
        // Each extra-option entry begins with its own newline, so inserting `{ekler}` directly
        // after the --port line lists them under it. A profile without extra options leaves that
        // line unchanged.
        return $"""
            {p.UrunAdi} — Kurulum

            Kullanım: {p.KurulumExeAdi}.exe [seçenekler]
            Hiçbir seçenek vermeden çift tıklamak normal kurulum yoludur.

              --klasor <yol>         Kurulum klasörü            (varsayılan: mevcut kurulum;
                                                                yoksa {p.VarsayilanKlasor})
              --servis <ad>          Windows servis adı         (varsayılan: {p.VarsayilanServis})
              --port <n>             İlk denenecek port         (varsayılan: {p.VarsayilanPort}){ekler}
              --guncelleme-saati SS:DD  Günlük güncelleme saati (varsayılan: {p.GuncellemeSaati})
              --sessiz               Soru sorma (gözetimsiz kurulum)
              --tarayici-yok         Bitince tarayıcıyı açma
              --guncelleyici-yok     Otomatik güncellemeyi kurma (ÖNERİLMEZ)
              --kaldir               Kurulumu kaldır (program dosyaları ve veriler yerinde kalır)
              --yardim               Bu metni göster

            {p.YardimNotu}
            """;
    }
}
