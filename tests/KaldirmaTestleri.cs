/*
 * Exercises uninstall through full runs on the fake environment: an install is done first, then
 * removal is checked for service, task, firewall rule and record while program files stay. Two
 * more cases cover having nothing to remove and a same-named service that belongs to another
 * program.
 */
using Erp.Kurulum;
using TcmbKur.App.Setup;
using TcmbKur.Kurulum;

namespace Kurulum.Testler;

public class KaldirmaTestleri
{
    [Fact]
    public async Task Kaldirma_servisi_gorevi_kurali_ve_kaydi_siler_dosyalari_birakir()
    {
        // The out value records the firewall commands issued through the profile.
        using var o = Yardimci.Ortam(out var netsh);
        var klasor = o.Klasor("uygulama");
        Assert.Equal(CikisKodu.Tamam, await o.Calistir("--klasor", Yardimci.Goreli(klasor), "--sessiz", "--erisim", "ag"));
        // Commands from the install are cleared so only the uninstall's are asserted.
        netsh.Komutlar.Clear();

        Assert.Equal(CikisKodu.Tamam, await o.Calistir("--kaldir", "--sessiz"));

        Assert.Empty(o.Scm.Servisler);
        Assert.Contains("sil:ERP TcmbKur", o.Scm.Cagrilar);
        Assert.Empty(o.Gorevler.Gorevler);
        // Exactly one firewall command: deleting the rule for the port the install used.
        Assert.Equal([GuvenlikDuvari.SilArgs(5230)], netsh.Komutlar);
        Assert.Null(o.Kayit.Oku());
        Assert.True(File.Exists(Path.Combine(klasor, "TcmbKur.App.exe")));
        // The running app was targeted by name within the installed folder.
        Assert.True(o.Surecler.Hedeflendi("TcmbKur.App", Path.Combine(klasor, "TcmbKur.App.exe")));
        Assert.Contains($"Program dosyaları yerinde bırakıldı: {klasor}", o.Metin);
    }

    [Fact]
    public async Task Kurulum_yoksa_soyler_ve_1_ile_cikar()
    {
        using var o = Yardimci.Ortam(out _);

        // No service and no record exist, so the run fails before any task deletion.
        Assert.Equal(CikisKodu.Hata, await o.Calistir("--kaldir", "--sessiz"));

        Assert.Contains("Kaldırılacak kurulum bulunamadı", o.Metin);
        Assert.Empty(o.Gorevler.Silinen);
    }

    [Fact]
    public async Task Baska_programin_servisi_kaldirilmaz()
    {
        using var o = Yardimci.Ortam(out var netsh);
        // Same service name, but a different program's exe and the port in its command line.
        o.Scm.Ekle("ERP TcmbKur", "Başka", @"""C:\Baska\baska.exe"" --urls=http://+:5230");

        Assert.Equal(CikisKodu.Cakisma, await o.Calistir("--kaldir", "--sessiz"));

        Assert.Single(o.Scm.Servisler);
        // No SCM call at all, not even a stop, because the conflict check ends the run first.
        Assert.Empty(o.Scm.Cagrilar);
        Assert.Empty(o.Gorevler.Silinen);
        Assert.Empty(netsh.Komutlar);
    }
}
