/*
 * Runs the installer end to end against a fake environment from Yardimci.Ortam. Each test builds
 * its own disposable SahteKurulumOrtami and sets fakes such as the health check, free-port probe,
 * console input or an existing service. It then runs the installer through Calistir with
 * command-line arguments. Afterwards it checks the exit code, the fake service-manager calls, the
 * recorded netsh commands, the written files, the scheduled tasks, the stored install record and
 * the captured console text. The one exception is the last test, which calls the real
 * Komut.AclSertlestir through a stub icacls.exe found on PATH.
 */
using System.Text.Json.Nodes;
using Erp.Kurulum;
using Erp.Kurulum.Sahte;
using TcmbKur.App.Setup;
using TcmbKur.Kurulum;
using Guncelleyici = Erp.Kurulum.Guncelleyici;

namespace Kurulum.Testler;

public class KurulumTestleri
{
    /// <summary>
    /// Default service name of the TCMB Kur profile, which the option-parser tests also check. The
    /// updater's settings and its scheduled task are only set up for this name.
    /// </summary>
    private const string Servis = "ERP TcmbKur";

    [Fact]
    public async Task Ilk_kurulum_paketi_servisi_guncelleyiciyi_ve_kaydi_kurar()
    {
        // netsh receives the KayitliSurec that records every firewall command the installer
        // issues.
        using var o = Yardimci.Ortam(out var netsh);
        var klasor = o.Klasor("uygulama");
        var saglik = new List<(string adres, string surum)>();
        o.Saglik = (adres, surum) => { saglik.Add((adres, surum)); return (true, "version=" + surum); };

        // The folder is passed as a relative path through Yardimci.Goreli. --sessiz skips the
        // confirmation prompt that the refusal test answers.
        Assert.Equal(CikisKodu.Tamam, await o.Calistir("--klasor", Yardimci.Goreli(klasor), "--sessiz"));

        var p = o.Profil;
        // A fresh install writes the executable content from the fake package. The update test
        // uses this same value to show the old "ESKI-EXE" was replaced.
        Assert.Equal("YENI-EXE", File.ReadAllText(Path.Combine(klasor, "TcmbKur.App.exe")));
        Assert.True(File.Exists(Path.Combine(klasor, "wwwroot", "site.css")));
        Assert.True(File.Exists(Path.Combine(o.GuncelleyiciKlasoru, "Erp.Update.Applier.exe")));
        var ayar = JsonNode.Parse(File.ReadAllText(Path.Combine(o.GuncelleyiciKlasoru, "ayarlar.json")))!["Uygulayici"]!;
        Assert.Equal((klasor, Servis, "TcmbKur.App.exe"),
            (ayar["HedefKlasor"]!.ToString(), ayar["ServisAdi"]!.ToString(), ayar["UygulamaExe"]!.ToString()));
        // The task XML must match GorevXml byte for byte for the default 03:20 time and today's
        // date, under the task name "ERP Update TCMBKUR".
        Assert.Equal(Guncelleyici.GorevXml(p, Path.Combine(o.GuncelleyiciKlasoru, "Erp.Update.Applier.exe"), "03:20", DateTime.Today),
            o.Gorevler.Gorevler["ERP Update TCMBKUR"]);

        var servis = o.Scm[Servis]!;
        Assert.Equal(("ERP TcmbKur - Logo ERP TCMB Kur Servisi", p.Aciklama, true), (servis.Gorunen, servis.Aciklama, servis.Calisiyor));
        Assert.Equal($"\"{Path.Combine(klasor, "TcmbKur.App.exe")}\" --urls=http://127.0.0.1:5230 --environment Production", servis.Bin);
        // A new service is only created and then started; nothing is stopped or updated.
        Assert.Equal(["kur:" + Servis, "baslat:" + Servis], o.Scm.Cagrilar);

        var kayit = JsonNode.Parse(o.Kayit.Oku()!)!;
        Assert.Equal(("sunucu", klasor, 5230), (kayit["Kapsam"]!.ToString(), kayit["Klasor"]!.ToString(), (int)kayit["Port"]!));
        // In local scope the installer only tries to delete a firewall rule for the port.
        // KayitliSurec answers that delete with exit code 1, and the install still succeeds.
        Assert.Equal([GuvenlikDuvari.SilArgs(5230)], netsh.Komutlar);
        Assert.Equal([("http://127.0.0.1:5230", p.SurumEtkin)], saglik);
        // After a healthy start the setup page is opened on the same local address and port.
        Assert.Equal(["http://127.0.0.1:5230/setup/index.html"], o.Acilan);
        Assert.Contains("erişim: yalnız bu sunucu", o.Metin);
    }

    [Fact]
    public async Task Yerel_ag_kapsami_tum_arayuzleri_dinler_ve_duvar_kuralini_acar()
    {
        using var o = Yardimci.Ortam(out var netsh);

        Assert.Equal(CikisKodu.Tamam, await o.Calistir("--klasor", Yardimci.Goreli(o.Klasor("uygulama")), "--sessiz", "--erisim", "ag"));

        // "+" makes the service listen on every interface; the rule for port 5230 is added instead
        // of deleted.
        Assert.Contains(" --urls=http://+:5230 ", o.Scm[Servis]!.Bin);
        Assert.Equal([GuvenlikDuvari.EkleArgs(5230)], netsh.Komutlar);
        // The network address shown comes from Yardimci.AgAdresleri, which the profile receives as
        // its address source.
        Assert.Contains("  Ağdan          : http://192.0.2.10:5230", o.Metin);
        Assert.Contains("\"Kapsam\": \"ag\"", o.Kayit.Oku());
    }

    [Fact]
    public async Task Guncelleme_klasoru_portu_kapsami_ve_yerel_dosyalari_korur()
    {
        using var o = Yardimci.Ortam(out _);
        // Kurulu leaves an old executable in the folder and a running fake service on port 5240.
        var klasor = Yardimci.Kurulu(o, 5240);
        File.WriteAllText(Path.Combine(klasor, "appsettings.Production.json"), "yerel");
        Directory.CreateDirectory(Path.Combine(klasor, "keys"));
        File.WriteAllText(Path.Combine(klasor, "keys", "anahtar.xml"), "anahtar");
        // The kept port is the running service's own, so it is not probed.
        o.PortBos = _ => false;

        // No --klasor is given: folder, port 5240 and scope are taken from the existing service
        // rather than from defaults.
        Assert.Equal(CikisKodu.Tamam, await o.Calistir("--sessiz"));

        Assert.Equal("YENI-EXE", File.ReadAllText(Path.Combine(klasor, "TcmbKur.App.exe")));
        Assert.Equal("yerel", File.ReadAllText(Path.Combine(klasor, "appsettings.Production.json")));
        Assert.Equal("anahtar", File.ReadAllText(Path.Combine(klasor, "keys", "anahtar.xml")));
        // An update stops the service, changes it and starts it again, in that order.
        Assert.Equal(["durdur:" + Servis, "guncelle:" + Servis, "baslat:" + Servis], o.Scm.Cagrilar);
        Assert.Contains(" --urls=http://127.0.0.1:5240 ", o.Scm[Servis]!.Bin);
        // The fake process list must show that processes named TcmbKur.App at the installed
        // executable path were targeted.
        Assert.True(o.Surecler.Hedeflendi("TcmbKur.App", Path.Combine(klasor, "TcmbKur.App.exe")));
        Assert.Contains("erişim: yalnız bu sunucu (mevcut kapsam korundu)", o.Metin);
        Assert.Contains("İşlem          : güncelleme", o.Metin);
        Assert.Equal(["http://127.0.0.1:5240/setup/index.html"], o.Acilan);
    }

    [Fact]
    public async Task Baska_programin_servisi_varsa_4_ile_cikar()
    {
        using var o = Yardimci.Ortam(out _);
        // Same service name, but its binary path points to another program, so it counts as a
        // conflict.
        o.Scm.Ekle(Servis, "Başka", @"""C:\Baska\baska.exe"" -x");

        Assert.Equal(CikisKodu.Cakisma, await o.Calistir("--klasor", Yardimci.Goreli(o.Klasor("uygulama")), "--sessiz"));

        Assert.Contains("baska.exe", o.Metin);
        // No service-manager call at all shows nothing was changed.
        Assert.Empty(o.Scm.Cagrilar);
    }

    /// <summary>
    /// Cases covered: a license key flagged even though the connection string is empty; a non-empty
    /// connection string found despite lowercase key names; and a packaged
    /// appsettings.Production.json file rejected by name.
    /// </summary>
    [Theory]
    [InlineData("""{"ConnectionStrings":{"TcmbKur":""},"ErpLicensing":{"LicenseKey":"abc"}}""", null, "ErpLicensing:LicenseKey")]
    [InlineData("""{"connectionStrings":{"tcmbkur":"Server=x"}}""", null, "ConnectionStrings:TcmbKur")]
    [InlineData(null, "app/appsettings.Production.json", "«appsettings.Production.json»")]
    public async Task Sir_tasiyan_paket_hicbir_seye_dokunmadan_reddedilir(string? appsettings, string? ekDosya, string ileti)
    {
        using var o = Yardimci.Ortam(out _);
        var klasor = o.Klasor("uygulama");
        o.PaketUret = () => SahtePaket.Uret(o.Profil, appsettings, ek: ekDosya is null ? [] : [(ekDosya, "{}")]);

        Assert.Equal(CikisKodu.PaketSirTasiyor, await o.Calistir("--klasor", Yardimci.Goreli(klasor), "--sessiz"));

        Assert.Contains(ileti, o.Metin);
        // The rejection happens before the target folder is created.
        Assert.False(Directory.Exists(klasor));
        Assert.Empty(o.Scm.Cagrilar);
    }

    [Fact]
    public async Task Saglik_dogrulanamazsa_ayrintiyla_3_ile_cikar()
    {
        using var o = Yardimci.Ortam(out _);
        o.Saglik = (_, _) => (false, "app=BASKA, status=?, version=0.1");

        Assert.Equal(CikisKodu.SaglikDogrulanamadi, await o.Calistir("--klasor", Yardimci.Goreli(o.Klasor("uygulama")), "--sessiz"));

        Assert.Contains("Servis doğrulanamadı: app=BASKA, status=?, version=0.1", o.Metin);
        // The browser is not opened when health is not confirmed.
        Assert.Empty(o.Acilan);
    }

    [Fact]
    public async Task Baska_servis_adiyla_guncelleyici_kurulmaz()
    {
        using var o = Yardimci.Ortam(out _);

        // With a non-default service name the service is still installed, but the updater is
        // skipped entirely.
        Assert.Equal(CikisKodu.Tamam, await o.Calistir("--klasor", Yardimci.Goreli(o.Klasor("uygulama")), "--sessiz", "--servis", "Diger"));

        Assert.Equal("Diger", o.Scm["Diger"]!.Gorunen);
        Assert.Empty(o.Gorevler.Gorevler);
        Assert.False(Directory.Exists(o.GuncelleyiciKlasoru));
        Assert.Contains("güncelleyici yalnız «ERP TcmbKur» servisine bağlıdır", o.Metin);
    }

    [Fact]
    public async Task Guncelleyici_yok_portu_saati_ve_tarayiciyi_secenekler_belirler()
    {
        using var o = Yardimci.Ortam(out _);

        Assert.Equal(CikisKodu.Tamam, await o.Calistir("--klasor", Yardimci.Goreli(o.Klasor("uygulama")), "--sessiz",
            "--port", "5300", "--guncelleme-saati", "04:10", "--tarayici-yok"));
        Assert.Contains(":5300 ", o.Scm[Servis]!.Bin);
        // The chosen update time appears as the task's StartBoundary.
        Assert.Contains("T04:10:00</StartBoundary>", o.Gorevler.Gorevler["ERP Update TCMBKUR"]);
        Assert.Empty(o.Acilan);

        // A second, independent environment checks --guncelleyici-yok alone.
        using var yok = Yardimci.Ortam(out _);
        Assert.Equal(CikisKodu.Tamam, await yok.Calistir("--klasor", Yardimci.Goreli(yok.Klasor("uygulama")), "--sessiz", "--guncelleyici-yok"));
        Assert.Empty(yok.Gorevler.Gorevler);
        Assert.False(Directory.Exists(yok.GuncelleyiciKlasoru));
        Assert.Contains("Otomatik güncelleme kurulmadı (--guncelleyici-yok).", yok.Metin);
    }

    [Fact]
    public async Task Onay_sorusuna_hayir_denirse_hicbir_seye_dokunulmaz()
    {
        using var o = Yardimci.Ortam(out _);
        var klasor = o.Klasor("uygulama");
        // Without --sessiz the installer asks for confirmation; "h" declines it.
        o.Girdi = "h\n";

        Assert.Equal(CikisKodu.Hata, await o.Calistir("--klasor", Yardimci.Goreli(klasor)));

        Assert.Contains("Devam edilsin mi? [E/h]", o.Metin);
        Assert.False(Directory.Exists(klasor));
        Assert.Empty(o.Scm.Cagrilar);
    }

    [Fact]
    public async Task Port_ilk_bos_porttur_bos_port_yoksa_kurulmaz()
    {
        using var o = Yardimci.Ortam(out _);
        // Ports 5230 and 5231 are busy, so the search picks 5232.
        o.PortBos = port => port > 5231;
        Assert.Equal(CikisKodu.Tamam, await o.Calistir("--klasor", Yardimci.Goreli(o.Klasor("uygulama")), "--sessiz"));
        Assert.Contains("--urls=http://127.0.0.1:5232 ", o.Scm[Servis]!.Bin);

        using var dolu = Yardimci.Ortam(out _);
        // Every port is busy, so the whole 5230-5299 range is exhausted and nothing is installed.
        dolu.PortBos = _ => false;
        Assert.Equal(CikisKodu.Hata, await dolu.Calistir("--klasor", Yardimci.Goreli(dolu.Klasor("uygulama")), "--sessiz"));
        Assert.Contains("Boş port bulunamadı (5230-5299)", dolu.Metin);
        Assert.Empty(dolu.Scm.Cagrilar);
    }

    [Fact]
    public void Icacls_basarisizsa_klasor_sertlestirilmis_sayilmaz()
    {
        // The real Komut.AclSertlestir runs stubs/icacls.exe, which fails on a missing folder.
        var kok = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(kok, "stubs", "icacls.exe"))) kok = Path.GetDirectoryName(kok)!;
        // Walks up from the test output folder until it finds the folder holding the icacls.exe
        // stub.
        var stubs = Path.Combine(kok, "stubs");
        var yol = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Prepends the stubs folder to PATH, using ':' as the separator, and only if it is not
        // already listed.
        if (!yol.Split(':').Contains(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + ":" + yol);

        // A failing icacls run must raise an exception whose message names the tool and its exit
        // code, here 2.
        var hata = Assert.Throws<InvalidOperationException>(() => Komut.AclSertlestir(Path.Combine(kok, "yok-klasor")));
        Assert.Contains("icacls.exe 2", hata.Message);
    }
}
