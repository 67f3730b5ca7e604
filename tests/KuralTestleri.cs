/*
 * Unit tests for the single rules behind the installer and the TcmbKur profile, each called
 * directly rather than through a full run. They cover how access scope and host are chosen from
 * explicit options, the service command line, the record and defaults. They also cover which
 * existing files extraction protects and how it stays inside its target roots, and how old install
 * folders and --urls values are parsed. The rest cover firewall and license-key checks and the
 * messages they produce.
 */
using System.IO.Compression;
using Erp.Kurulum;
using Erp.Kurulum.Sahte;
using TcmbKur.App.Setup;
using TcmbKur.Kurulum;
using Guncelleyici = Erp.Kurulum.Guncelleyici;
using MevcutKurulum = Erp.Kurulum.MevcutKurulum;

namespace Kurulum.Testler;

public class KuralTestleri
{
    /// <summary>
    /// One profile is shared by every test; it is built with a recording process runner.
    /// </summary>
    private static readonly UrunProfili Profil = TcmbKurProfili.Olustur(new KayitliSurec(), _ => []);

    [Fact]
    public void Kapsam_acik_secim_servis_kaydi_kurulum_kaydi_varsayilan_sirasiyla_secilir()
    {
        // Priority is explicit choice, then the service's --urls, then the record, then the
        // default. Here "+" in the service line loses to an explicit choice, and a loopback --urls
        // beats the record's "ag".
        const string ag = "\"C:\\x\\TcmbKur.App.exe\" --urls=http://+:5230";
        const string kayit = """{"Kapsam":"ag"}""";

        Assert.Equal(new ErisimSecimi.Bulgu(ErisimTuru.YalnizSunucu, ErisimSecimi.AcikSecim), ErisimSecimi.Sec(ErisimTuru.YalnizSunucu, ag, kayit));
        Assert.Equal(new ErisimSecimi.Bulgu(ErisimTuru.YalnizSunucu, ErisimSecimi.ServisKaydi), ErisimSecimi.Sec(null, "\"x.exe\" --urls=http://127.0.0.1:1", kayit));
        Assert.Equal(new ErisimSecimi.Bulgu(ErisimTuru.YerelAg, ErisimSecimi.KurulumKaydi), ErisimSecimi.Sec(null, "\"x.exe\"", kayit));
        // A broken record and no service fall back to the default, local server only.
        Assert.Equal(new ErisimSecimi.Bulgu(ErisimTuru.YalnizSunucu, ErisimSecimi.Varsayilan), ErisimSecimi.Sec(null, null, "{bozuk"));
    }

    [Fact]
    public void KonakSec_korunan_kapsami_notta_belirtir_ve_kayda_yazar()
    {
        // An update context whose record says "ag" and whose options give no explicit scope.
        var baglam = new DinlemeBaglami(Profil, Secenekler.Coz([], Profil), null, null, 5230, """{"Kapsam":"ag"}""", true);

        var korunan = TcmbKurProfili.KonakSec(baglam);
        var acik = TcmbKurProfili.KonakSec(baglam with { Secenekler = Secenekler.Coz(["-e", "sunucu"], Profil) });

        // The kept scope becomes host "+", is noted as preserved and is written back into the
        // record.
        Assert.Equal(("+", "erişim: yerel ağ (mevcut kapsam korundu)", "ag"), (korunan.Konak, korunan.Not, korunan.KayitAlanlari!["Kapsam"]));
        Assert.Equal(("127.0.0.1", "erişim: yalnız bu sunucu", "sunucu"), (acik.Konak, acik.Not, acik.KayitAlanlari!["Kapsam"]));
    }

    [Fact]
    public void Korunur_profilin_dosya_klasor_ve_yerel_json_kurallarini_uygular()
    {
        // Protection covers named files, folders given with a leading separator and root-level
        // appsettings.*.json. It does not cover appsettings.json itself, nested copies or a folder
        // whose name merely starts with "keys".
        Assert.True(Paket.Korunur(Profil, "listen-url.txt"));
        Assert.True(Paket.Korunur(Profil, @"\keys\a.xml"));
        Assert.True(Paket.Korunur(Profil, "appsettings.Staging.json"));
        Assert.False(Paket.Korunur(Profil, "appsettings.json"));
        Assert.False(Paket.Korunur(Profil, "wwwroot/appsettings.Staging.json"));
        Assert.False(Paket.Korunur(Profil, "keysX/a.xml"));
        Assert.False(Paket.Korunur(Profil with { YerelJsonKorunur = false }, "appsettings.Staging.json"));
    }

    [Fact]
    public void Cikar_kok_disina_yazmaz_var_olan_korunan_dosyayi_atlar()
    {
        using var o = new SahteKurulumOrtami(Profil);
        var kok = o.Klasor("app");
        Directory.CreateDirectory(kok);
        File.WriteAllText(Path.Combine(kok, "listen-url.txt"), "yerel");
        var zip = new MemoryStream();
        using (var arsiv = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Entries that climb out of the root, a name that resolves to a folder, and one
            // outside any target are all dropped; only a.txt is new.
            foreach (var ad in new[] { "app/listen-url.txt", "app/a.txt", "app/../kacak1.txt", "app/x/..", "benioku.txt" })
                SahtePaket.Yaz(arsiv, ad, "paket");
        }
        zip.Position = 0;
        var atlanan = new List<string>();

        var yazilan = Paket.Cikar(zip, new Dictionary<string, Paket.Hedef> { ["app"] = new(kok, g => Paket.Korunur(Profil, g)) }, atlanan.Add);

        // Only a.txt counts as written; the existing protected file is reported to the callback
        // and keeps its local content.
        Assert.Equal(1, yazilan);
        Assert.Equal(["listen-url.txt"], atlanan);
        Assert.Equal("yerel", File.ReadAllText(Path.Combine(kok, "listen-url.txt")));
        Assert.Equal(["a.txt", "listen-url.txt"], Directory.GetFiles(kok).Select(Path.GetFileName).Order());
        // Nothing was written beside the target root.
        Assert.Equal(["app"], Directory.GetFileSystemEntries(o.Kok).Select(Path.GetFileName));
    }

    [Fact]
    public void BinYolundanExe_tirnakli_ve_tirnaksiz_yolu_okur()
    {
        Assert.Equal(@"C:\A B\TcmbKur.App.exe", MevcutKurulum.BinYolundanExe(@"""C:\A B\TcmbKur.App.exe"" --urls=http://+:1"));
        Assert.Equal(@"C:\A B\x.exe", MevcutKurulum.BinYolundanExe(@"C:\A B\x.exe -k"));
        Assert.Equal(@"C:\A\x.exe", MevcutKurulum.BinYolundanExe(@"C:\A\x.exe"));
        // ".exeler" is rejected because .exe must be followed by whitespace or the end.
        Assert.Null(MevcutKurulum.BinYolundanExe(@"C:\A\x.exeler -k"));
        Assert.Null(MevcutKurulum.BinYolundanExe("  "));
    }

    [Fact]
    public void Mevcut_kurulum_exeyi_tutan_ilk_kaynaktan_bulunur()
    {
        using var o = new SahteKurulumOrtami(Profil);
        string Klasor(string ad, bool exe)
        {
            var k = o.Klasor(ad);
            Directory.CreateDirectory(k);
            if (exe) File.WriteAllText(Path.Combine(k, "TcmbKur.App.exe"), "");
            return k;
        }
        var bos = Klasor("bos", exe: false);
        var kayittaki = Klasor("kayit", exe: true);
        var ayardaki = Klasor("ayar", exe: true);
        Directory.CreateDirectory(o.GuncelleyiciKlasoru);
        Guncelleyici.AyarlariYaz(Profil, o.GuncelleyiciKlasoru, ayardaki, "ERP TcmbKur");
        // The service points to a folder without the exe, so the first candidate is skipped.
        var bin = $"\"{Path.Combine(bos, "TcmbKur.App.exe")}\" --urls=http://+:1";
        var kayit = $$"""{"Klasor":"{{kayittaki}}"}""";

        // The record is tried before the updater settings.
        Assert.Equal(kayittaki, MevcutKurulum.Bul(Profil, "ERP TcmbKur", bin, kayit, o.ProgramData));
        Assert.Equal(ayardaki, MevcutKurulum.Bul(Profil, "ERP TcmbKur", bin, null, o.ProgramData));
        // The updater settings are tied to their service name, so "Diger" finds nothing there.
        Assert.Null(MevcutKurulum.Bul(Profil, "Diger", bin, null, o.ProgramData));
        // A service line whose folder holds the exe wins even for another service name.
        Assert.Equal(kayittaki, MevcutKurulum.Bul(Profil, "Diger", $"\"{Path.Combine(kayittaki, "TcmbKur.App.exe")}\"", null, o.ProgramData));
    }

    [Fact]
    public void DuvarUygula_port_degisince_eski_kurali_kaldirir()
    {
        var netsh = new KayitliSurec();
        // The port moves from 5230 to 5231 with the wildcard host.
        var sonuc = new DinlemeSonucu(Profil, Secenekler.Coz([], Profil), 5230, 5231, "+", "http://+:5231");

        var not = TcmbKurProfili.DuvarUygula(new GuvenlikDuvari(netsh), sonuc);

        // The old rule is deleted before the new one is added, and the result is not a warning.
        Assert.Equal([GuvenlikDuvari.SilArgs(5230), GuvenlikDuvari.EkleArgs(5231)], netsh.Komutlar);
        Assert.False(not.Uyari);
    }

    [Fact]
    public void AgSatirlari_yalniz_yerel_agda_adres_ya_da_yer_tutucu_basar()
    {
        BasariBaglami Baglam(string konak) => new(Profil, Secenekler.Coz([], Profil), 5230, konak, "", true);

        // A loopback host prints nothing even when addresses are known; "+" prints them, or a
        // placeholder when there are none.
        Assert.Empty(TcmbKurProfili.AgSatirlari(Baglam("127.0.0.1"), _ => ["http://192.0.2.1:5230"]));
        Assert.Equal(["  Ağdan          : http://<bu-sunucunun-ip-adresi>:5230"], TcmbKurProfili.AgSatirlari(Baglam("+"), _ => []));
        Assert.Equal(["  Ağdan          : http://192.0.2.1:5230  http://192.0.2.2:5230"],
            TcmbKurProfili.AgSatirlari(Baglam("+"), _ => ["http://192.0.2.1:5230", "http://192.0.2.2:5230"]));
    }

    /// <summary>
    /// Empty and null values pass; keys match case-insensitively; non-string values and broken JSON
    /// are rejected.
    /// </summary>
    [Theory]
    [InlineData("""{"ErpLicensing":{"ApiKey":"","LicenseKey":null}}""", null)]
    [InlineData("""{"erplicensing":{"apikey":0}}""", "ErpLicensing:ApiKey BOŞ DEĞİL")]
    [InlineData("""{"ErpLicensing":{"LicenseKey":["x"]}}""", "ErpLicensing:LicenseKey BOŞ DEĞİL")]
    [InlineData("{bozuk", "geçersiz JSON")]
    public void LisansAnahtarlari_dolu_ya_da_okunamazsa_reddedilir(string appsettings, string? ileti)
    {
        var sonuc = TcmbKurProfili.LisansAnahtarlariBosMu(new PaketIcerigi(["appsettings.json"], _ => appsettings));

        if (ileti is null) Assert.Null(sonuc);
        else Assert.Contains(ileti, sonuc);
        // A package without appsettings.json passes without reading anything.
        Assert.Null(TcmbKurProfili.LisansAnahtarlariBosMu(new PaketIcerigi([], _ => null!)));
    }

    [Fact]
    public void ErisimKapsami_urls_degerini_cozer()
    {
        // One wildcard entry among several makes the scope local network.
        Assert.Equal(ErisimTuru.YerelAg, ErisimKapsami.Coz("http://localhost:1;http://+:5230"));
        Assert.Equal(ErisimTuru.YalnizSunucu, ErisimKapsami.Coz("http://localhost:1,http://[::1]:2"));
        Assert.Equal(ErisimTuru.YalnizSunucu, ErisimKapsami.Coz(null));
        Assert.Equal(8080, ErisimKapsami.Port("http://[::1]:8080/yol"));
        // An out-of-range port falls back to the scheme's default port.
        Assert.Equal(443, ErisimKapsami.Port("https://sunucu:70000"));
        // A --urls inside the quoted exe path is ignored; the quoted value after it is returned
        // whole.
        Assert.Equal("http://+:5230;http://x:1",
            ErisimKapsami.UrlsCoz(@"""C:\a --urls=b\x.exe"" --urls=""http://+:5230;http://x:1"" --environment Production"));
        // An empty --urls value gives null.
        Assert.Null(ErisimKapsami.UrlsCoz("\"x.exe\" --urls= -y"));
    }

    [Fact]
    public void GuvenlikDuvari_aciklamasi_kural_yok_yetki_ve_grup_ilkesini_ayirir()
    {
        // The message is chosen from the command output: no matching rule on delete, elevation
        // required, or group policy.
        Assert.Equal("“ERP TcmbKur (TCP 5230)” kuralı zaten yoktu.",
            GuvenlikDuvari.Aciklama(false, 5230, new CommandResult(1, "No rules match the specified criteria.", "")));
        Assert.StartsWith("Güvenlik duvarı kuralı yazılamadı: yönetici yetkisi gerekiyor.",
            GuvenlikDuvari.Aciklama(true, 5230, new CommandResult(1, "", "The requested operation requires elevation (Run as administrator).")));
        Assert.StartsWith("Güvenlik duvarı kuralı grup ilkesiyle yönetiliyor",
            GuvenlikDuvari.Aciklama(true, 5230, new CommandResult(1, "Blocked by group policy.", "")));
    }
}
