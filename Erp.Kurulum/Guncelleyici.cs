using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security;

namespace Erp.Kurulum;

/// <summary>
/// Kurulum sırasında güncelleyici için gereken saf ve test edilebilir parçalar: çalışma verisi
/// kökü, süreç adı, korunan yollar, Güncelleyici Ayarı dosyası ve zamanlanmış görev XML'i.
/// </summary>
public static class Guncelleyici
{
    /// <summary>Güncellemenin dokunmadığı çalışma verisi klasörleri.</summary>
    private static readonly string[] AtlananKlasorler = { "indirme", "hazirlik", "yedek", "karantina", "logs" };

    /// <summary>Uygulayıcı çalışma verisi kökü.</summary>
    public static string Klasor(UrunProfili p, string programDataKoku)
        => Path.Combine(programDataKoku, "ErpUpdate", p.UrunKodu);

    /// <summary>Uygulayıcının süreç adı: uzantısız dosya adından çıkar.</summary>
    public static string SurecAdi(UrunProfili p)
        => Path.GetFileNameWithoutExtension(p.UygulayiciExe);

    /// <summary>
    /// Göreli yol Güncelleyici Ayarı dosyası ya da atlanan çalışma verisi klasörlerinden birinin
    /// içindeyse korunur.
    /// </summary>
    public static bool Korunur(UrunProfili p, string goreliYol)
    {
        if (string.IsNullOrWhiteSpace(goreliYol)) return false;
        var yol = goreliYol.Replace('\\', '/').TrimStart('/');
        if (yol.Equals(p.GuncelleyiciAyarDosyasi, StringComparison.OrdinalIgnoreCase)) return true;
        return AtlananKlasorler.Any(k => yol.StartsWith(k + "/", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Güncelleyici Ayarı'nda HedefKlasor/ServisAdi/UygulamaExe değerlerini yazar; diğer alanlar
    /// korunur. Okunamayan dosya önce yedeklenir ve yedeğin adı döner, yoksa null döner.
    /// </summary>
    public static string? AyarlariYaz(UrunProfili p, string klasor, string hedefKlasor, string servisAdi)
    {
        var ayar = Path.Combine(klasor, p.GuncelleyiciAyarDosyasi);
        JsonObject? mevcut = null;
        string? yedek = null;
        if (File.Exists(ayar))
        {
            try
            {
                mevcut = JsonNode.Parse(File.ReadAllText(ayar), null, new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                }) as JsonObject;
            }
            catch (JsonException)
            {
                // Okunamıyor: olduğu gibi yedeklenir.
                mevcut = null;
            }
            if (mevcut is null)
            {
                yedek = $"{ayar}.bozuk-{DateTime.Now:yyyyMMdd-HHmmss}";
                File.Copy(ayar, yedek, overwrite: true);
            }
        }

        // Okunamayan ya da hiç bulunmayan dosyanın yerine boş bir yapıdan başlanır.
        mevcut ??= new JsonObject();
        var uyg = mevcut["Uygulayici"] as JsonObject;
        if (uyg is null)
        {
            uyg = new JsonObject();
            mevcut["Uygulayici"] = uyg;
        }
        uyg["HedefKlasor"] = hedefKlasor;
        uyg["ServisAdi"] = servisAdi;
        uyg["UygulamaExe"] = p.UygulamaExe;

        var gecici = ayar + ".yeni";
        File.WriteAllText(gecici, mevcut.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        File.Move(gecici, ayar, overwrite: true);
        return yedek;
    }

    /// <summary>
    /// Uygulayıcının zamanlanmış görev XML'i: SYSTEM, HighestAvailable, her gün verilen saatte
    /// başlar; en fazla iki saat sürer.
    /// </summary>
    public static string GorevXml(UrunProfili p, string exeYolu, string saat, DateTime bugun)
    {
        if (!Secenekler.SaatGecerliMi(saat)) throw new ArgumentException("Geçersiz saat: " + saat, nameof(saat));
        var baslangic = $"{bugun:yyyy-MM-dd}T{saat}:00";
        return
$@"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo>
    <Description>{Xml(p.UrunAdi)} otomatik güncelleme uygulayıcısı (ERP Standardı Y-072).</Description>
    <URI>\{Xml(p.GuncelleyiciGorevAdi)}</URI>
  </RegistrationInfo>
  <Triggers>
    <CalendarTrigger>
      <StartBoundary>{baslangic}</StartBoundary>
      <Enabled>true</Enabled>
      <ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay>
    </CalendarTrigger>
  </Triggers>
  <Principals>
    <Principal id=""Author"">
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
  <Actions Context=""Author"">
    <Exec><Command>{Xml(exeYolu)}</Command></Exec>
  </Actions>
</Task>";
    }

    /// <summary>
    /// Güncelleyici Ayarı'ndaki hedef klasörü okur. Ayarda başka bir servis adı yazılıysa ya da
    /// klasör boşsa veya JSON okunamıyorsa null döner.
    /// </summary>
    public static string? AyardanKlasor(string? json, string servisAdi)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            if (JsonNode.Parse(json, null, new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                }) is not JsonObject kok
                || kok["Uygulayici"] is not JsonObject uyg) return null;
            var servis = (uyg["ServisAdi"] as JsonValue)?.TryGetValue<string>(out var s) == true
                ? s?.Trim() : null;
            if (!string.IsNullOrWhiteSpace(servis)
                && !string.Equals(servis, servisAdi.Trim(), StringComparison.OrdinalIgnoreCase)) return null;
            var hedef = (uyg["HedefKlasor"] as JsonValue)?.TryGetValue<string>(out var h) == true ? h : null;
            return string.IsNullOrWhiteSpace(hedef) ? null : hedef.Trim();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Uygulayıcı, uygulama klasörünün updater alt klasöründe var mı.</summary>
    public static bool UygulamadaVar(UrunProfili p, string uygulamaKlasoru)
        => File.Exists(Path.Combine(uygulamaKlasoru, "updater", p.UygulayiciExe));

    private static string Xml(string s) => SecurityElement.Escape(s) ?? "";
}
