namespace Erp.Kurulum.Sahte;

/// <summary>Sahte bağımlılıklarla <see cref="KurulumOrtami"/> üretir.</summary>
public sealed class SahteKurulumOrtami(UrunProfili profil) : IDisposable
{
    public UrunProfili Profil { get; } = profil;
    /// <summary>
    /// Each instance creates its own uniquely named temp directory with the "erp-kurulum-" prefix,
    /// and every other path hangs off it.
    /// </summary>
    public string Kok { get; } = Directory.CreateTempSubdirectory("erp-kurulum-").FullName;
    public SahteScm Scm { get; set; } = new();
    public SahteSurecler Surecler { get; } = new();
    public SahteGorevler Gorevler { get; } = new();
    public StringWriter Cikti { get; } = new();
    public List<string> Acilan { get; } = [];
    public List<(string exe, string[] argv)> UygulamaKomutlari { get; } = [];
    /// <summary>
    /// The default health check always succeeds and echoes the requested version. For version 1.2
    /// it yields "app=&lt;product code&gt;, status=kurulum, version=1.2"; the address argument is
    /// ignored.
    /// </summary>
    public Func<string, string, (bool ok, string detay)> Saglik { get; set; } =
        (_, s) => (true, $"app={profil.UrunKodu}, status=kurulum, version={s}");
    public Func<Stream> PaketUret { get; set; } = () =>
        SahtePaket.Uret(profil, updater: true);
    public Func<int, bool> PortBos { get; set; } = _ => true;
    public bool Yonetici { get; set; } = true;
    public string? Girdi { get; set; }

    public string ProgramData => Path.Combine(Kok, "ProgramData");
    public string ExeKlasoru => Path.Combine(Kok, "exe");
    public string Klasor(string ad) => Path.Combine(Kok, ad);
    /// <summary>
    /// A new KurulumKaydi over ProgramData is built on every read, with a callback that does
    /// nothing.
    /// </summary>
    public KurulumKaydi Kayit => new(Profil, ProgramData, _ => { });
    public string GuncelleyiciKlasoru => Guncelleyici.Klasor(Profil, ProgramData);
    public string Metin => Cikti.ToString();

    /// <summary>
    /// TarayiciAc logs the address and reports "Edge". UygulamaKomutu logs the exe and arguments
    /// and returns exit code 0 with empty output. SurumOku always reports null, and ACL hardening
    /// does nothing.
    /// </summary>
    public KurulumOrtami Ortam() => new()
    {
        Scm = Scm,
        Surecler = Surecler,
        Gorevler = Gorevler,
        AclSertlestir = _ => { },
        ProgramDataKoku = ProgramData,
        ExeKlasoru = ExeKlasoru,
        PaketAc = _ => PaketUret(),
        YoneticiMi = () => Yonetici,
        PortBos = p => PortBos(p),
        SaglikBekle = (_, adres, surum) => Task.FromResult(Saglik(adres, surum)),
        TarayiciAc = a => { Acilan.Add(a); return "Edge"; },
        SurumOku = _ => null,
        UygulamaKomutu = (exe, argv) => { UygulamaKomutlari.Add((exe, argv)); return new Komut.Sonuc(0, "", ""); },
        Cikti = Cikti,
        Girdi = Girdi is null ? null : new StringReader(Girdi),
    };

    public Task<int> Calistir(params string[] args) => KurulumAraci.CalistirAsync(Profil, args, Ortam());
    public Task<int> Calistir(UrunProfili p, params string[] args) => KurulumAraci.CalistirAsync(p, args, Ortam());

    public void Dispose()
    {
        // Deletion errors are swallowed so disposal never throws.
        try { Directory.Delete(Kok, recursive: true); } catch { }
    }
}
