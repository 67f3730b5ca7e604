namespace TcmbKur.Kurulum;

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

using TcmbKur.App.Setup;

/// <summary>
/// Windows Servis Denetim Yöneticisi (SCM) üzerinden servis işlemleri.
///
/// Her şey <c>sc.exe</c> ile:
///   query &lt;ad&gt;                       durum
///   qc &lt;ad&gt;                          .exe yolu
///   config &lt;ad&gt; binPath= &lt;yol&gt; start= auto   yol değiştir
///   create &lt;ad&gt; binPath= &lt;yol&gt; start= auto   DisplayName= "&lt;ad&gt;"
///   description &lt;ad&gt; "&lt;açıklama&gt;"
///   failure &lt;ad&gt; reset=86400 actions=restart/5000/restart/15000/restart/60000
/// </summary>
public static partial class Servis
{
    private const int ServisYok = 1060; // ERROR_SERVICE_DOES_NOT_EXIST

    /// <summary>
    /// Any exit code other than "does not exist" counts as present, so access-denied or other
    /// sc.exe failures also return true.
    /// </summary>
    public static bool Var(string ad) => Komut.Calistir(Komut.Sistem("sc.exe"), "query", ad).Kod != ServisYok;

    public static string Durum(string ad)
    {
        var r = Komut.Calistir(Komut.Sistem("sc.exe"), "query", ad);
        if (r.Kod == ServisYok)
            return "Kurulu değil";

        // Parses sc.exe query output such as "STATE : 4 RUNNING" and takes the word after the
        // numeric code.
        var eslesme = DurumDeseni().Match(r.Cikti);
        if (!eslesme.Success)
            return r.Ok ? "Bilinmiyor" : $"Hata {r.Kod}";

        return eslesme.Groups[1].Value.Trim(); // RUNNING | STOPPED | START_PENDING | ...
    }

    public static bool Calisiyor(string ad) => Durum(ad).Contains("RUNNING", StringComparison.OrdinalIgnoreCase);

    /// <summary>Kayıtlı komut satırı — servisin HANGİ .exe'yi çalıştırdığı buradadır.</summary>
    public static string BinYolu(string ad)
    {
        var r = Komut.Calistir(Komut.Sistem("sc.exe"), "qc", ad);
        if (!r.Ok)
            return null!;
        // Takes the rest of the BINARY_PATH_NAME line, arguments included, since the port is read
        // from it.
        var eslesme = BinDeseni().Match(r.Cikti);
        return eslesme.Success ? eslesme.Groups[1].Value.Trim() : null!;
    }

    public static string UrlsCoz(string binYolu) => ErisimKapsami.UrlsCoz(binYolu);

    public static int? PortCoz(string binYolu)
    {
        var urls = UrlsCoz(binYolu);
        if (urls is null)
            return null;
        var port = ErisimKapsami.Port(urls);
        // Returns null when no URL is stored or its port fails GecerliPort, so the caller falls
        // back to the search range.
        return ErisimKapsami.GecerliPort(port) ? port : null;
    }

    public static bool PortBos(int port)
    {
        try
        {
            // The probe binds on loopback only, so a port taken on another address may still pass
            // as free.
            var dinleyici = new TcpListener(IPAddress.Loopback, port);
            dinleyici.Start();
            dinleyici.Stop();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static int PortSec(int baslangic, int? mevcut, Func<int, bool> bosMu)
    {
        // Kurulu servis varsa portunu KORU.
        if (mevcut is { } m && m > 0 && bosMu(m))
            return m;

        // Searches 70 ports from the start port, e.g. 5230 through 5299; the upper bound is
        // exclusive.
        for (var p = baslangic; p < baslangic + 70; p++)
        {
            if (bosMu(p))
                return p;
        }
        throw new InvalidOperationException($"Boş port bulunamadı ({baslangic}-{baslangic + 69}).");
    }

    public static void Durdur(string ad, string uygulamaAdi)
    {
        // Stop is sent only to an existing service, but the wait and the process kill below always
        // run.
        if (Var(ad))
            Komut.Calistir(Komut.Sistem("sc.exe"), "stop", ad);

        // Servis durana kadar en çok 30 sn bekle.
        var sinir = DateTime.UtcNow.AddSeconds(30);
        // Polls every 500 ms for up to 30 s; a service that is still running after that is handled
        // by the kill below.
        while (DateTime.UtcNow < sinir && Calisiyor(ad))
            Thread.Sleep(500);

        // Kills leftover processes with the application's name, including their child processes,
        // so the files can be replaced even if the service stop did not end them.
        foreach (var surec in Process.GetProcessesByName(uygulamaAdi))
        {
            try
            {
                surec.Kill(entireProcessTree: true);
                surec.WaitForExit(5_000);
            }
            catch
            {
                // Zaten kapanmış olabilir
            }
            finally
            {
                surec.Dispose();
            }
        }
    }

    public static void KurVeyaGuncelle(string ad, string bin, string gorunenAd, string aciklama)
    {
        var scExe = Komut.Sistem("sc.exe");
        if (Var(ad))
        {
            // Yol DEĞİŞTİĞİNDE SCM kendi başına okuyup yenilemiyor; elle üstüne yazmak gerekiyor.
            Dogrula(Komut.Calistir(scExe, "config", ad, "binPath=", bin, "start=", "auto"), $"{ad} yapılandırılamadı");
        }
        else
        {
            Dogrula(Komut.Calistir(scExe, "create", ad, "binPath=", bin, "start=", "auto", "DisplayName=", gorunenAd),
                $"{ad} kurulamadı");
        }
        // Description and failure-action results are not checked; failing either one does not
        // abort the installation.
        Komut.Calistir(scExe, "description", ad, aciklama);

        // Her çökmeden sonra yeniden başlat: 5 sn, 15 sn, 60 sn — sonra günlük sıfırlama.
        Komut.Calistir(scExe, "failure", ad,
            "reset=", "86400",
            "actions=", "restart/5000/restart/15000/restart/60000");
    }

    public static void Baslat(string ad)
    {
        var r = Komut.Calistir(Komut.Sistem("sc.exe"), "start", ad);
        // 1056 = zaten çalışıyor; onu hayır saymıyoruz.
        if (!r.Ok && r.Kod != 1056)
            throw new InvalidOperationException($"{ad} başlatılamadı: {r.Ozet}");
    }

    /// <summary>
    /// Turns a failed sc.exe result into an exception carrying its exit code and summary.
    /// </summary>
    private static void Dogrula(Komut.Sonuc r, string ne)
    {
        if (!r.Ok)
            throw new InvalidOperationException($"{ne} (sc.exe {r.Kod}): {r.Ozet}");
    }

    [GeneratedRegex(@"STATE\s*:\s*\d+\s+(\w+)", RegexOptions.IgnoreCase)]
    private static partial Regex DurumDeseni();

    [GeneratedRegex(@"BINARY_PATH_NAME\s*:\s*(.+)", RegexOptions.IgnoreCase)]
    private static partial Regex BinDeseni();
}
