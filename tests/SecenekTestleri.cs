/*
 * Tests option parsing and profile validation. Covered: the help text, the message and
 * GecersizSecenek exit for bad options, the administrator check, how Secenekler.Coz resolves
 * aliases, case and defaults, and how Denetle rejects extra options that clash or repeat.
 * Calistir-based tests use a fresh fake environment each; the parsing tests share one static
 * profile.
 */
using Erp.Kurulum;
using TcmbKur.Kurulum;

namespace Kurulum.Testler;

public class SecenekTestleri
{
    /// <summary>
    /// Built once with a recording netsh runner and no network addresses, because these tests do
    /// not run the installer.
    /// </summary>
    private static readonly UrunProfili Profil = TcmbKurProfili.Olustur(new KayitliSurec(), _ => []);

    [Fact]
    public async Task Yardim_profilden_kurulan_metni_basar()
    {
        using var o = Yardimci.Ortam(out _);

        Assert.Equal(CikisKodu.Tamam, await o.Calistir("--yardim"));

        // Fragments must appear in the printed help, including the defaults shown from the profile
        // and the extra --erisim option.
        foreach (var parca in new[]
                 {
                     @"yoksa C:\ERP\TcmbKur)", "(varsayılan: ERP TcmbKur)", "(varsayılan: 5230)", "(varsayılan: 03:20)",
                     "  --erisim ag|sunucu     Panele kim erişebilir",
                     "                         yoksa sunucu). ag = yerel ağdaki makineler de",
                     "  --kaldir ", "Kurulum SQL Server'a ve Logo veritabanına DOKUNMAZ.",
                 })
            Assert.Contains(parca, o.Metin);
        Assert.Empty(o.Scm.Cagrilar);
    }

    /// <summary>
    /// Cases: a bare word is an unknown option; port 0 is out of range; "3:20" lacks a two-digit
    /// hour; --servis has no value; the -e alias reports its own message.
    /// </summary>
    [Theory]
    [InlineData("Bilinmeyen seçenek: yol", "yol")]
    [InlineData("--port için 1-65535", "--port", "0")]
    [InlineData("«ag» ya da «sunucu» bekleniyor.", "--erisim", "xyz")]
    [InlineData("--guncelleme-saati için SS:DD", "--guncelleme-saati", "3:20")]
    [InlineData("--servis için bir servis adı bekleniyor.", "--servis")]
    [InlineData("-e için ag|sunucu bekleniyor.", "-e")]
    public async Task Yanlis_secenek_iletisini_basar_ve_2_ile_cikar(string ileti, params string[] args)
    {
        using var o = Yardimci.Ortam(out _);

        Assert.Equal(CikisKodu.GecersizSecenek, await o.Calistir(args));

        Assert.Contains(ileti, o.Metin);
        Assert.Empty(o.Scm.Cagrilar);
    }

    [Fact]
    public async Task Yonetici_degilse_hicbir_seye_dokunmadan_1_ile_cikar()
    {
        using var o = Yardimci.Ortam(out var netsh);
        o.Yonetici = false;

        Assert.Equal(CikisKodu.Hata, await o.Calistir("--sessiz"));

        Assert.Contains("yönetici", o.Metin);
        Assert.Empty(o.Scm.Cagrilar);
        Assert.Empty(netsh.Komutlar);
        // The check happens before anything is written under ProgramData.
        Assert.False(Directory.Exists(o.ProgramData));
    }

    [Fact]
    public void Coz_takma_adlari_buyuk_kucuk_harfi_ve_ek_secenekleri_tanir()
    {
        // Aliases and options match regardless of letter case. -E resolves to the profile's extra
        // --erisim option, read through EkDeger.
        var s = Secenekler.Coz(["-K", "x", "--PORT", "6000", "-E", "ag", "-s", "Diger", "--kaldir", "-q"], Profil);

        Assert.Equal(("x", true, 6000, true, "Diger"), (s.Klasor, s.KlasorVerildi, s.BaslangicPortu, s.PortVerildi, s.ServisAdi));
        Assert.Equal("ag", s.EkDeger("--erisim"));
        Assert.True(s.Kaldir && s.Sessiz);
        Assert.Null(s.Hata);

        var varsayilan = Secenekler.Coz([], Profil);
        Assert.Null(varsayilan.EkDeger("--erisim"));
        Assert.Equal((@"C:\ERP\TcmbKur", false, "ERP TcmbKur", "03:20"),
            (varsayilan.Klasor, varsayilan.KlasorVerildi, varsayilan.ServisAdi, varsayilan.GuncellemeSaati));
    }

    [Fact]
    public void Coz_yardimdan_sonraki_hatayi_da_bildirir()
    {
        // Parsing continues after --yardim, so a later unknown option is still reported.
        var s = Secenekler.Coz(["--yardim", "--yok"], Profil);

        Assert.True(s.Yardim);
        Assert.Equal("Bilinmeyen seçenek: --yok", s.Hata);
    }

    [Fact]
    public void Denetle_ek_secenek_cakismasini_ve_tekrarini_reddeder()
    {
        Assert.Null(Profil.Denetle());

        // -P is rejected because it clashes with a built-in option.
        var cakisan = Profil with { EkSecenekler = [new EkSecenek { Ad = "--yeni", TakmaAdlar = ["-P"], Aciklama = "x" }] };
        Assert.Equal("EkSecenek «-P» yerleşik bir seçenekle çakışıyor.", cakisan.Denetle());

        var iki = Profil with
        {
            EkSecenekler = [.. Profil.EkSecenekler, new EkSecenek { Ad = "--kapsam", TakmaAdlar = ["-E"], Aciklama = "x" }],
        };
        // Adding -E clashes with the profile's existing -e, so aliases are compared without regard
        // to case and reported in lowercase.
        Assert.Equal("EkSecenek «-e» birden çok kez tanımlı.", iki.Denetle());
    }
}
