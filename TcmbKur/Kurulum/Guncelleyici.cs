/*
 * Sets up automatic updating for the product: a shared folder under CommonApplicationData, a
 * settings file the applier reads, a daily scheduled task that runs the applier, and a way to stop
 * running applier processes. Korunur decides which relative paths an update leaves alone, and
 * AyarlariYaz merges the applier keys into ayarlar.json while keeping other content and backing up
 * an unparseable file. GorevXml builds the task definition that GoreviKaydet registers through
 * schtasks, with Komut running external commands hidden and under a timeout. The folder must exist
 * before AyarlariYaz writes into it, which KlasorHazirla ensures.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Erp.Kurulum;

namespace TcmbKur.Kurulum;

/// <summary>
/// Otomatik güncelleme — ayarlar dosyası, klasör ACL'i, korunan öğeler ve
/// güncelleme göreviyle ortak yollar (Y-072).
/// </summary>
public static class Guncelleyici
{
    public const string UrunKodu = "TCMBKUR";
    public const string GorevAdi = @"ERP Update TCMBKUR";
    public const string UygulayiciExe = "Erp.Update.Applier.exe";

    /// <summary>
    /// Recomputed on every read; with CommonApplicationData at C:\ProgramData this yields
    /// C:\ProgramData\ErpUpdate\TCMBKUR.
    /// </summary>
    public static string Klasor =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ErpUpdate", UrunKodu);

    public const string UygulamaExe = "TcmbKur.App.exe";

    /// <summary>
    /// These names are matched only as the first segment of a relative path in Korunur,
    /// case-insensitively.
    /// </summary>
    private static readonly string[] AtlananKlasorler = ["indirme", "hazirlik", "yedek", "karantina", "logs"];

    /// <summary>
    /// Göreli yol ayarlar dosyası ya da atlanan klasörlerden birinin altındaysa korunur.
    /// </summary>
    public static bool Korunur(string goreliYol)
    {
        if (string.IsNullOrWhiteSpace(goreliYol))
        {
            return false;
        }
        // Slashes are normalised so "\logs\a.txt" becomes "logs/a.txt" and is protected; only a
        // root-level ayarlar.json matches, so "sub/ayarlar.json" is not protected.
        string yol = goreliYol.Replace('\\', '/').TrimStart('/');
        if (yol.Equals("ayarlar.json", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        foreach (string klasor in AtlananKlasorler)
        {
            // The trailing slash demands a real folder segment, so "logsx/a.txt" is not protected,
            // and neither is a bare "logs" with nothing under it.
            if (yol.StartsWith(klasor + "/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Klasörü oluşturur; kalıtımı kaldırıp yalnız Yöneticiler ve SYSTEM'e tam yetki verir.
    /// </summary>
    public static void KlasorHazirla(string klasor)
    {
        Directory.CreateDirectory(klasor);
        // The framework's hardening throws when icacls fails, so the folder is never left with
        // inherited permissions and no error.
        Erp.Kurulum.Komut.AclSertlestir(klasor);
    }

    /// <summary>
    /// Returns the path of the backup copy when an existing file could not be used, otherwise null.
    /// </summary>
    public static string? AyarlariYaz(string klasor, string hedefKlasor, string servisAdi)
    {
        string yol = Path.Combine(klasor, "ayarlar.json");
        JsonObject? ayarlar = null;
        string? yedek = null;
        if (File.Exists(yol))
        {
            try
            {
                // Valid JSON that is not an object, such as an array or a number, also ends up
                // null here and is backed up like malformed text.
                ayarlar = JsonNode.Parse(File.ReadAllText(yol)) as JsonObject;
            }
            catch (JsonException)
            {
                ayarlar = null;
            }

            if (ayarlar is null)
            {
                // Local time to the second; with overwrite set, a second backup made within the
                // same second replaces the first.
                yedek = $"{yol}.bozuk-{DateTime.Now:yyyyMMdd-HHmmss}";
                File.Copy(yol, yedek, overwrite: true);
            }
        }
        // Any keys outside Uygulayici survive the rewrite; only the three values below are
        // overwritten.
        ayarlar ??= new JsonObject();

        // A Uygulayici value that exists but is not an object, such as a string, is replaced by a
        // fresh object.
        JsonObject? uygulayici = ayarlar["Uygulayici"] as JsonObject;
        if (uygulayici is null)
        {
            uygulayici = [];
            ayarlar["Uygulayici"] = uygulayici;
        }
        uygulayici["HedefKlasor"] = hedefKlasor;
        uygulayici["ServisAdi"] = servisAdi;
        uygulayici["UygulamaExe"] = UygulamaExe;

        // Writing to a side file and then moving it means ayarlar.json is replaced only after the
        // full text is on disk; a failed write leaves the old file intact.
        string gecici = yol + ".yeni";
        File.WriteAllText(gecici, ayarlar.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        File.Move(gecici, yol, overwrite: true);
        return yedek;
    }

    /// <summary>
    /// Only the date part of bugun is used; an invalid saat throws ArgumentException before any XML
    /// is built.
    /// </summary>
    public static string GorevXml(string exeYolu, string saat, DateTime bugun)
    {
        if (!Secenekler.SaatGecerliMi(saat))
        {
            throw new ArgumentException("Geçersiz saat: " + saat, nameof(saat));
        }
        // For saat "03:30" the boundary becomes the given date followed by T03:30:00, and the task
        // repeats daily from then.
        string baslangic = $"{bugun:yyyy-MM-dd}T{saat}:00";
        // Escaping turns characters such as & and < into entities so a path containing them cannot
        // break the XML.
        string komutXml = System.Security.SecurityElement.Escape(exeYolu) ?? "";
        // With $$ the single braces stay literal and only double braces interpolate.
        return $$"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <RegistrationInfo>
                <Description>TCMB Kur otomatik güncelleme uygulayıcısı (ERP Standardı Y-072).</Description>
                <URI>\{{GorevAdi}}</URI>
              </RegistrationInfo>
              <Triggers>
                <CalendarTrigger>
                  <StartBoundary>{{baslangic}}</StartBoundary>
                  <Enabled>true</Enabled>
                  <ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay>
                </CalendarTrigger>
              </Triggers>
              <Principals>
                <Principal id="Author">
                  <UserId>S-1-5-18</UserId>
                  <RunLevel>HighestAvailable</RunLevel>
                </Principal>
              </Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <AllowHardTerminate>true</AllowHardTerminate>
                <StartWhenAvailable>true</StartWhenAvailable>
                <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
                <Enabled>true</Enabled>
                <Hidden>false</Hidden>
                <ExecutionTimeLimit>PT2H</ExecutionTimeLimit>
                <Priority>7</Priority>
              </Settings>
              <Actions Context="Author">
                <Exec><Command>{{komutXml}}</Command></Exec>
              </Actions>
            </Task>
            """;
    }

    public static void GoreviKaydet(string exeYolu, string saat)
    {
        string xml = GorevXml(exeYolu, saat, DateTime.Now);
        // A GUID keeps concurrent registrations from sharing a temp file.
        string gecici = Path.Combine(Path.GetTempPath(), $"tcmbkur-gorev-{Guid.NewGuid():N}.xml");
        try
        {
            // UTF-16 little-endian with a byte order mark matches the encoding declared in the XML
            // header.
            File.WriteAllText(gecici, xml, new UnicodeEncoding(bigEndian: false, byteOrderMark: true));
            // /F replaces an existing task with the same name, so registering again updates rather
            // than fails.
            Komut.Sonuc sonuc = Komut.Calistir(Komut.Sistem("schtasks.exe"), "/Create", "/TN", GorevAdi, "/XML", gecici, "/F");
            if (!sonuc.Ok)
            {
                throw new InvalidOperationException($"Zamanlanmış görev kaydedilemedi ({sonuc.Kod}): {sonuc.Ozet}");
            }
        }
        finally
        {
            // A failed delete is swallowed so it cannot hide the exception thrown from the try
            // block.
            try
            {
                File.Delete(gecici);
            }
            catch
            {
            }
        }
    }

    public static void CalisaniDurdur()
    {
        // GetProcessesByName takes the name without ".exe", hence the extension is stripped.
        foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(UygulayiciExe)))
        {
            try
            {
                // Errors such as a process having already exited are ignored; each process gets up
                // to five seconds to exit.
                p.Kill(entireProcessTree: true);
                p.WaitForExit(5000);
            }
            catch
            {
            }
            finally
            {
                p.Dispose();
            }
        }
    }
}

/// <summary>
/// Harici bir komutu penceresiz çalıştırır, çıktısını ve çıkış kodunu toplar.
/// </summary>
internal static class Komut
{
    /// <summary>
    /// Two minutes is the default timeout for callers that give none.
    /// </summary>
    public static Sonuc Calistir(string exe, params string[] argv) => Calistir(exe, TimeSpan.FromMinutes(2), argv);

    public static Sonuc Calistir(string exe, TimeSpan zamanAsimi, params string[] argv)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (string a in argv)
        {
            // ArgumentList quotes each argument on its own, so paths with spaces arrive intact.
            psi.ArgumentList.Add(a);
        }

        using System.Diagnostics.Process surec = System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException(exe + " başlatılamadı.");
        // Both streams are drained before waiting, so a child filling one pipe cannot block
        // forever.
        Task<string> cikti = surec.StandardOutput.ReadToEndAsync();
        Task<string> hata = surec.StandardError.ReadToEndAsync();
        if (!surec.WaitForExit(zamanAsimi))
        {
            try
            {
                surec.Kill(entireProcessTree: true);
            }
            catch
            {
            }
            // A timeout is reported as Kod -1 with the message in Hata, so Ozet shows it and Ok is
            // false.
            return new Sonuc(-1, "", Path.GetFileName(exe) + " zaman aşımına uğradı.");
        }
        return new Sonuc(surec.ExitCode, cikti.GetAwaiter().GetResult(), hata.GetAwaiter().GetResult());
    }

    /// <summary>
    /// Resolving against the System folder, e.g. C:\Windows\System32\schtasks.exe, avoids picking
    /// up a same-named program from PATH.
    /// </summary>
    public static string Sistem(string ad) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), ad);

    internal sealed record Sonuc(int Kod, string Cikti, string Hata)
    {
        public bool Ok => Kod == 0;

        /// <summary>
        /// Error output wins when present; otherwise the trimmed standard output is used.
        /// </summary>
        public string Ozet => string.IsNullOrWhiteSpace(Hata) ? Cikti.Trim() : Hata.Trim();
    }
}
