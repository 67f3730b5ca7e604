namespace Erp.Kurulum;

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>Süreçlerin çalıştırıldığı tam yolu Win32 üzerinden okur ve
/// bir sürecin hedef klasörlerden başlatılıp başlatılmadığını denetler.</summary>
public static class SurecSecici
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(
        IntPtr process, uint flags, StringBuilder exeName, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>Sürecin exe klasörü verilen klasörlerden biriyle aynı mı?</summary>
    public static bool HedefMi(string? surecExeYolu, IEnumerable<string> klasorler)
    {
        if (string.IsNullOrWhiteSpace(surecExeYolu))
            return false;
        string surecKlasor;
        // Relative paths resolve against the current directory; an invalid path counts as not a
        // target rather than throwing.
        try { surecKlasor = Path.GetDirectoryName(Path.GetFullPath(surecExeYolu))!.TrimEnd('\\', '/'); }
        catch { return false; }
        foreach (var hedef in klasorler)
        {
            // Blank entries are skipped so an empty setting never matches every process.
            if (string.IsNullOrWhiteSpace(hedef)) continue;
            string normalize;
            // Quotes and trailing separators are removed so "C:\App\" and C:\App compare equal;
            // only the exact folder matches, not its subfolders.
            try { normalize = Path.GetFullPath(hedef.Trim().Trim('"')).TrimEnd('\\', '/'); }
            catch { continue; }
            if (string.Equals(surecKlasor, normalize, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>PID'nin tam exe yolunu döndürür; süreç açılamazsa null.</summary>
    public static string? ExeYolu(int pid)
    {
        // Limited query access is enough to read the image name and is granted for more processes
        // than full access.
        const uint SORGULA = 0x1000;
        var sap = OpenProcess(SORGULA, false, pid);
        if (sap == IntPtr.Zero)
            return null;
        try
        {
            var tampon = new StringBuilder(1024);
            // Passed by reference: the call writes back the number of characters written, which
            // bounds the ToString below.
            var tamponBoyutu = tampon.Capacity;
            return QueryFullProcessImageName(sap, 0, tampon, ref tamponBoyutu)
                ? tampon.ToString(0, tamponBoyutu)
                : null;
        }
        finally { CloseHandle(sap); }
    }
}

/// <summary>
/// Süreç yönetiminin Windows uyarlayıcısı.
/// </summary>
public sealed class WindowsSurecYoneticisi : ISurecYoneticisi
{
    public static WindowsSurecYoneticisi Ornek { get; } = new WindowsSurecYoneticisi();

    /// <summary>Yalnız <paramref name="klasorler"/> ile çalıştırılan süreçleri sonlandırır.</summary>
    public int Sonlandir(string surecAdi, IEnumerable<string> klasorler)
    {
        // Materialised once because the folder list is checked again for every matching process.
        var klasorListesi = klasorler.ToList();
        var sonlandirilan = 0;
        foreach (var surec in Process.GetProcessesByName(surecAdi))
        {
            try
            {
                // A process whose path cannot be read yields null, and HedefMi returns false, so
                // it is never killed.
                if (!SurecSecici.HedefMi(SurecSecici.ExeYolu(surec.Id), klasorListesi))
                    continue;
                // The whole tree is killed so child processes do not keep files in the install
                // folder locked.
                surec.Kill(entireProcessTree: true);
                // Waits up to 10 seconds; a timeout is still counted as terminated.
                surec.WaitForExit(10000);
                sonlandirilan++;
            }
            catch { /* çıkarken başka yoldan da sonlanmış olabilir */ }
            finally { surec.Dispose(); }
        }
        return sonlandirilan;
    }
}

/// <summary>
/// Servis yöneticisinin Windows uyarlayıcısı: her şey sc.exe ile (query, qc, GetKeyName, stop,
/// config/create, description, failure, start, delete).
/// </summary>
public sealed partial class ScServisYoneticisi : IServisYoneticisi
{
    public static ScServisYoneticisi Ornek { get; } = new ScServisYoneticisi();

    private const int ServisYok = 1060;       // ERROR_SERVICE_DOES_NOT_EXIST
    private const int ZatenCalisiyor = 1056;  // ERROR_SERVICE_ALREADY_RUNNING

    private static Komut.Sonuc Sc(params string[] argv) => Komut.Calistir(Komut.Sistem("sc.exe"), argv);

    /// <summary>
    /// Windows hata numarası: sc.exe'nin <c>FAILED nnnn</c> satırından, yoksa çıkış kodundan.
    /// </summary>
    private static int HataNo(Komut.Sonuc r)
    {
        // Exit codes above 255 do not survive outside Windows, so the printed number wins.
        var eslesme = HataDeseni().Match(r.Cikti + "\n" + r.Hata);
        return eslesme.Success ? int.Parse(eslesme.Groups[1].Value) : r.Kod;
    }

    public bool Var(string ad) => HataNo(Sc("query", ad)) != ServisYok;

    public string? GorunenAddanAnahtar(string gorunenAd)
    {
        var r = Sc("GetKeyName", gorunenAd);
        var eslesme = AnahtarDeseni().Match(r.Cikti);
        return r.Ok && eslesme.Success ? eslesme.Groups[1].Value.Trim() : null;
    }

    public string? BinYolu(string ad)
    {
        var r = Sc("qc", ad);
        var eslesme = BinDeseni().Match(r.Cikti);
        return r.Ok && eslesme.Success ? eslesme.Groups[1].Value.Trim() : null;
    }

    public bool Calisiyor(string ad)
    {
        var r = Sc("query", ad);
        return r.Ok && CalisiyorDeseni().IsMatch(r.Cikti);
    }

    /// <summary>Servisi durdurur ve durana kadar en çok 30 sn bekler.</summary>
    public void Durdur(string ad)
    {
        Sc("stop", ad);
        var sinir = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < sinir && Calisiyor(ad))
            Thread.Sleep(500);
    }

    public void KurVeyaGuncelle(string ad, string bin, string gorunenAd, string aciklama)
    {
        // An existing service keeps its display name; only its command line is rewritten.
        Dogrula(Var(ad)
            ? Sc("config", ad, "binPath=", bin, "start=", "auto")
            : Sc("create", ad, "binPath=", bin, "start=", "auto", "DisplayName=", gorunenAd),
            $"{ad} kurulamadı");
        Sc("description", ad, aciklama);
        // Her çökmeden sonra yeniden başlat: 5 sn, 15 sn, 60 sn — sonra günlük sıfırlama.
        Sc("failure", ad, "reset=", "86400", "actions=", "restart/5000/restart/15000/restart/60000");
    }

    public void Baslat(string ad)
    {
        var r = Sc("start", ad);
        // 1056 = zaten çalışıyor; onu hayır saymıyoruz.
        if (!r.Ok && HataNo(r) != ZatenCalisiyor)
            Dogrula(r, $"{ad} başlatılamadı");
    }

    public void Sil(string ad) => Dogrula(Sc("delete", ad), $"{ad} silinemedi");

    private static void Dogrula(Komut.Sonuc r, string ne)
    {
        if (!r.Ok)
            throw new InvalidOperationException($"{ne} (sc.exe {HataNo(r)}): {r.Ozet}");
    }

    [GeneratedRegex(@"FAILED\s+(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex HataDeseni();

    [GeneratedRegex(@"STATE\s*:\s*\d+\s+RUNNING", RegexOptions.IgnoreCase)]
    private static partial Regex CalisiyorDeseni();

    [GeneratedRegex(@"BINARY_PATH_NAME\s*:\s*(.+)", RegexOptions.IgnoreCase)]
    private static partial Regex BinDeseni();

    [GeneratedRegex(@"Name\s*=\s*(.+)", RegexOptions.IgnoreCase)]
    private static partial Regex AnahtarDeseni();
}

/// <summary>
/// Zamanlanmış görevi schtasks.exe üzerinden kaydeder/siler: XML geçici dosyaya
/// yazılır, `/Create /TN <ad> /XML <dosya> /F` ile kaydedilir.
/// </summary>
public sealed class SchtasksGorevZamanlayici : IGorevZamanlayici
{
    public static SchtasksGorevZamanlayici Ornek { get; } = new SchtasksGorevZamanlayici();

    public void Kaydet(string ad, string xml)
    {
        // A unique name per call keeps concurrent registrations from overwriting each other's
        // file.
        var yol = Path.Combine(Path.GetTempPath(), $"erp-kurulum-gorev-{Guid.NewGuid():N}.xml");
        try
        {
            // Written as UTF-16 little-endian with a byte order mark to match the task XML
            // encoding.
            File.WriteAllText(yol, xml, new UnicodeEncoding(false, true));
            var r = Komut.Calistir(Komut.Sistem("schtasks.exe"), "/Create", "/TN", ad, "/XML", yol, "/F");
            if (!r.Ok)
                throw new InvalidOperationException($"Zamanlanmış görev kaydedilemedi ({r.Kod}): {r.Ozet}");
        }
        finally
        {
            // Runs whether registration succeeded or threw, so the temporary file is removed in
            // both cases.
            try { File.Delete(yol); } catch { /* silinemiyorsa geçici dosya kalır, önemsiz */ }
        }
    }

    /// <summary>Görevi siler; schtasks başarısız olursa false.</summary>
    public bool Sil(string ad)
        => Komut.Calistir(Komut.Sistem("schtasks.exe"), "/Delete", "/TN", ad, "/F").Ok;
}

/// <summary>
/// Tarayıcı açma — kurulu tarayıcılar sırayla aranır (Edge→Chrome→Firefox),
/// hiçbiri bulunamazsa adres varsayılan tarayıcıyla açılır. Aday yolları ortam
/// değişkenlerinden çözülür.
/// </summary>
public static class TarayiciSecici
{
    /// <summary>
    /// Ad is the display label returned from Ac; Yol is the full executable path.
    /// </summary>
    public sealed record Aday(string Ad, string Yol);

    /// <summary>Edge→Chrome→Firefox aday yolları: ortam değişkeni adı ve o köke göre alt yol.</summary>
    static readonly (string Ad, string Kok, string AltYol)[] Kaynaklar =
    [
        ("Edge",    "ProgramFiles(x86)", @"Microsoft\Edge\Application\msedge.exe"),
        ("Edge",    "ProgramFiles",      @"Microsoft\Edge\Application\msedge.exe"),
        ("Chrome",  "ProgramFiles",      @"Google\Chrome\Application\chrome.exe"),
        ("Chrome",  "ProgramFiles(x86)", @"Google\Chrome\Application\chrome.exe"),
        ("Chrome",  "LocalAppData",      @"Google\Chrome\Application\chrome.exe"),
        ("Firefox", "ProgramFiles",      @"Mozilla Firefox\firefox.exe"),
        ("Firefox", "ProgramFiles(x86)", @"Mozilla Firefox\firefox.exe"),
    ];

    /// <summary>Öncelik sırasıyla aday listesi — testte sahte ortamla çalışır.</summary>
    public static IReadOnlyList<Aday> Adaylar(Func<string, string?> ortam)
    {
        var adaylar = new List<Aday>();
        foreach (var (ad, kok, altYol) in Kaynaklar)
        {
            var koku = ortam(kok);
            // Unset variables are skipped, e.g. ProgramFiles(x86) on 32-bit Windows, instead of
            // producing a relative path.
            if (!string.IsNullOrWhiteSpace(koku))
                adaylar.Add(new Aday(ad, Path.Combine(koku, altYol)));
        }
        return adaylar;
    }

    /// <summary>Dosyası var olan ilk aday.</summary>
    public static Aday? Sec(IReadOnlyList<Aday> adaylar, Func<string, bool> varMi)
        => adaylar.FirstOrDefault(a => varMi(a.Yol));

    /// <summary>
    /// Başlatma komutu: aday varsa adres tarayıcının argümanı olur,
    /// yoksa adres kabuk üzerinden açılır.
    /// </summary>
    public static Baslatma Komut(Aday? aday, string adres)
        => aday is not null ? new Baslatma(aday.Yol, adres, false) : new Baslatma(adres, "", true);

    /// <summary>Adresi tarayıcıda açar.</summary>
    /// <returns>Açan tarayıcının adı, "varsayılan" ya da açılamadıysa null.</returns>
    public static string? Ac(string adres)
    {
        var aday = Sec(Adaylar(Environment.GetEnvironmentVariable), File.Exists);
        var baslatma = Komut(aday, adres);
        try
        {
            var psi = new ProcessStartInfo(baslatma.Dosya, baslatma.Arguman)
            { UseShellExecute = baslatma.KabukKullan };
            Process.Start(psi)?.Dispose();
            return aday?.Ad ?? "varsayılan";
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            // With no candidate the shell start just failed, so retrying it would give the same
            // result.
            if (aday is null) return null; // varsayılan tarayıcı zaten denendi
            // aday başlatılamadı — varsayılan tarayıcıyı dene
            try
            {
                var psi = new ProcessStartInfo(adres) { UseShellExecute = true };
                Process.Start(psi)?.Dispose();
                return "varsayılan";
            }
            catch { return null; }
        }
    }

    public readonly record struct Baslatma(string Dosya, string Arguman, bool KabukKullan);
}
