namespace TcmbKur.Kurulum;

using System.Globalization;

using TcmbKur.App.Setup;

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
    public const string VarsayilanKlasor = @"C:\ERP\TcmbKur";
    public const string VarsayilanServis = "ERP TcmbKur";
    public const int VarsayilanPort = 5230;
    public const string VarsayilanSaat = "03:20";

    /// <summary>Klasör komut satırından geldi mi? Gelmediyse, eski kurulumun klasörü SONRA ele alınır.</summary>
    public bool KlasorVerildi { get; init; }

    /// <summary>
    /// Kim erişebilsin? Gelmediyse, eski kurulumun bağı SONRA ele alınır.
    /// <para>
    /// Buradaki null "kullanıcı seçmedi" demektir, "hiç göstermiyorum" DEĞİL — yardımcı,
    /// seçmediyse mevcut kurulumun KAPSAMINI korur.
    /// </para>
    /// </summary>
    public ErisimTuru? Erisim { get; init; }

    public static Secenekler Varsayilan { get; } = new(
        Klasor: VarsayilanKlasor,
        ServisAdi: VarsayilanServis,
        BaslangicPortu: VarsayilanPort,
        GuncellemeSaati: VarsayilanSaat,
        Sessiz: false,
        TarayiciYok: false,
        GuncelleyiciYok: false,
        Yardim: false,
        Hata: null);

    public static Secenekler Coz(string[] args)
    {
        // Parsing starts from the defaults, so any option not given keeps its default value;
        // KlasorVerildi and Erisim stay false and null, which lets an existing installation's
        // folder and scope be kept later.
        var sonuc = Varsayilan;

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Takes the next argument only when it does not start with '-' or '/', so "--port
            // --sessiz" yields null rather than swallowing the next switch; on success it advances
            // i past the value.
            string Sonraki()
            {
                if (i + 1 < args.Length && !args[i + 1].StartsWith('-') && !args[i + 1].StartsWith('/'))
                    return args[++i];
                // Null here means "no value"; each caller treats null as an error, so a
                // value-taking option at the end of the line reports an error instead of throwing.
                return null!;
            }

            // Matching is case-insensitive, so "--KLASOR" and "-K" work the same as the lower-case
            // forms.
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
                    // int.TryParse(null) returns false, so a missing value and a value outside
                    // 1-65535 give the same message.
                    if (!int.TryParse(Sonraki(), out var port) || port is < 1 or > 65535)
                        return sonuc with { Hata = $"{arg} için 1-65535 arasında bir port bekleniyor." };
                    sonuc = sonuc with { BaslangicPortu = port };
                    break;
                case "--erisim" or "-e":
                    // TurCoz returns null for an unknown or missing value, which is reported as an
                    // error instead of being read as "not chosen".
                    var tur = ErisimKapsami.TurCoz(Sonraki());
                    if (tur is null)
                        return sonuc with { Hata = $"{arg} için “ag” ya da “sunucu” bekleniyor." };
                    sonuc = sonuc with { Erisim = tur };
                    break;
                case "--guncelleme-saati":
                    var saat = Sonraki();
                    // Only strict two-digit "HH:mm" passes, so "3:20" and "24:00" are rejected.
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
                // Help is only a flag here; later arguments are still parsed, and an unknown one
                // can still set Hata.
                case "--yardim" or "-h" or "/h" or "-?" or "/?":
                    sonuc = sonuc with { Yardim = true };
                    break;
                default:
                    // Any unknown argument, including a bare path without --klasor, ends parsing
                    // with an error.
                    return sonuc with { Hata = "Bilinmeyen seçenek: " + arg };
            }
        }

        return sonuc;
    }

    /// <summary>"SS:DD" — iki haneli saat ve dakika.</summary>
    public static bool SaatGecerliMi(string? deger) =>
        deger is not null && TimeOnly.TryParseExact(deger, "HH:mm",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    public const string YardimMetni = """
        TCMB Kur — Kurulum

        Kullanım: TcmbKurKurulum.exe [seçenekler]
        Hiçbir seçenek vermeden çift tıklamak normal kurulum yoludur.

          --klasor <yol>         Kurulum klasörü            (varsayılan: mevcut kurulum;
                                                            yoksa C:\ERP\TcmbKur)
          --servis <ad>          Windows servis adı         (varsayılan: ERP TcmbKur)
          --port <n>             İlk denenecek port         (varsayılan: 5230)
          --erisim ag|sunucu     Panele kim erişebilir      (varsayılan: mevcut kurulumun
                                 ag      = yerel ağdaki makineler de       kapsamı korunur;
                                 sunucu  = yalnız bu sunucu                yoksa sunucu)
          --guncelleme-saati SS:DD  Günlük güncelleme saati (varsayılan: 03:20)
          --sessiz               Soru sorma (gözetimsiz kurulum)
          --tarayici-yok         Bitince tarayıcıyı açma
          --guncelleyici-yok     Otomatik güncellemeyi kurma (ÖNERİLMEZ)
          --yardim               Bu metni göster

        Kurulum SQL Server'a ve Logo veritabanına DOKUNMAZ. Bağlantı bilgileri kurulumdan
        sonra tarayıcıda açılan ekranda sorulur.
        """;
}
