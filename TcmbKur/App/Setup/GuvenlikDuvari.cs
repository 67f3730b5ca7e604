using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;

namespace TcmbKur.App.Setup;

/// <summary>Bir süreç komutunun çıkış kodu ve çıktıları.</summary>
public readonly record struct CommandResult(int ExitCode, string StdOut, string StdErr)
{
    /// <summary>
    /// Any nonzero exit code counts as failure.
    /// </summary>
    public bool Success => ExitCode == 0;
}

/// <summary>Varsayılan süreç çalıştırıcı: komutu pencere açmadan başlatır, çıktılarını
/// toplar ve bitmesini bekler.</summary>
public sealed class DefaultProcessRunner : IProcessRunner
{
    public CommandResult Run(string fileName, string arguments)
    {
        var bilgi = new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // A null process from Start becomes an exception instead of an empty result.
        using var surec = Process.Start(bilgi)
            ?? throw new InvalidOperationException($"Süreç başlatılamadı: {fileName}");
        var stdOut = surec.StandardOutput.ReadToEnd();
        var stdErr = surec.StandardError.ReadToEnd();
        surec.WaitForExit();
        return new CommandResult(surec.ExitCode, stdOut, stdErr);
    }
}

/// <summary>
/// Windows Güvenlik Duvarı'nda hizmet portu için gelen TCP kuralını <c>netsh</c> ile
/// açar, kaldırır ve sorgular. Kural Etki Alanı ve Özel profillerde geçerlidir.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class GuvenlikDuvari
{
    private const string Netsh = "netsh";

    private readonly IProcessRunner _runner;

    public GuvenlikDuvari(IProcessRunner runner)
    {
        _runner = runner;
    }

    public GuvenlikDuvari() : this(new DefaultProcessRunner())
    {
    }

    /// <summary>Porta özgü kural adı.</summary>
    public static string KuralAdi(int port) =>
        string.Create(CultureInfo.InvariantCulture, $"ERP TcmbKur (TCP {port})");

    /// <summary>Gelen TCP kuralını Etki Alanı ve Özel profillerde ekleyen <c>netsh</c> argümanları.</summary>
    public static string EkleArgs(int port) =>
        string.Create(CultureInfo.InvariantCulture,
            $"""advfirewall firewall add rule name="{KuralAdi(port)}" dir=in action=allow """
            + $"protocol=TCP localport={port} profile=domain,private "
            + $"description=\"Logo TCMB Kur - yerel ag erisimi (TcmbKur)\"");

    /// <summary>Kuralı silen <c>netsh</c> argümanları.</summary>
    public static string SilArgs(int port) =>
        string.Create(CultureInfo.InvariantCulture,
            $"""advfirewall firewall delete rule name="{KuralAdi(port)}" protocol=TCP localport={port}""");

    /// <summary>Kuralı gösteren <c>netsh</c> argümanları.</summary>
    public static string GosterArgs(int port) =>
        string.Create(CultureInfo.InvariantCulture, $"advfirewall firewall show rule name=\"{KuralAdi(port)}\"");

    /// <summary>Ekleme ya da silme sonucunu kullanıcıya gösterilecek açıklamaya çevirir.</summary>
    public static string Aciklama(bool ekle, int port, CommandResult r)
    {
        var metin = (r.StdOut + " " + r.StdErr).Trim();
        var ad = KuralAdi(port);
        // A delete that fails only because no rule matched is reported as already absent. This
        // check runs before Success, and Kaldir counts that case as success.
        if (!ekle && !r.Success && EslesenKuralYok(metin))
        {
            return $"“{ad}” kuralı zaten yoktu.";
        }

        if (r.Success)
        {
            return ekle
                ? $"“{ad}” kuralı açıldı (Etki Alanı + Özel profil)."
                : $"“{ad}” kuralı kaldırıldı.";
        }

        // The permission check runs before the group policy check. Exit code 5 and the English and
        // Turkish denial messages, including the ASCII spelling, all count as a permission
        // problem.
        if (YetkiSorunu(r, metin))
        {
            var komut = ekle ? EkleArgs(port) : SilArgs(port);
            return $"Güvenlik duvarı kuralı yazılamadı: yönetici yetkisi gerekiyor. Yönetici olarak açılmış bir konsolda: netsh {komut}";
        }

        if (metin.Contains("group policy", StringComparison.OrdinalIgnoreCase)
            || metin.Contains("grup ilkesi", StringComparison.OrdinalIgnoreCase))
        {
            return "Güvenlik duvarı kuralı grup ilkesiyle yönetiliyor; kuralı etki alanı yöneticisi "
                   + $"tanımlamalı: TCP {port} gelen, Etki Alanı + Özel profil.";
        }

        var tamKomut = ekle ? EkleArgs(port) : SilArgs(port);
        return $"Güvenlik duvarı kuralı yazılamadı (çıkış kodu {r.ExitCode}). "
               + (metin.Length > 0 ? metin : "netsh bir açıklama döndürmedi.")
               + $" Elle: netsh {tamKomut}";
    }

    /// <summary>Çıktı, eşleşen kural bulunmadığını (İngilizce ya da Türkçe) söylüyor mu.</summary>
    public static bool EslesenKuralYok(string metin) =>
        (metin ?? "").Contains("No rules match", StringComparison.OrdinalIgnoreCase)
        || (metin ?? "").Contains("Bu ölçütlerle eşleşen kural yok", StringComparison.OrdinalIgnoreCase)
        || (metin ?? "").Contains("eşleşen kural yok", StringComparison.OrdinalIgnoreCase);

    /// <summary>Hata, yönetici yetkisi eksikliğinden mi kaynaklanıyor.</summary>
    public static bool YetkiSorunu(CommandResult r, string metin)
    {
        var m = metin ?? "";
        return r.ExitCode == 5
            || m.Contains("requested operation requires elevation", StringComparison.OrdinalIgnoreCase)
            || m.Contains("Access is denied", StringComparison.OrdinalIgnoreCase)
            || m.Contains("Erişim engellendi", StringComparison.OrdinalIgnoreCase)
            || m.Contains("Erisim engellendi", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Kuralı ekler; başarılıysa <c>true</c>.</summary>
    public bool Ac(int port, out string aciklama)
    {
        var r = _runner.Run(Netsh, EkleArgs(port));
        aciklama = Aciklama(true, port, r);
        return r.Success;
    }

    /// <summary>Kuralı kaldırır; kural zaten yoksa da <c>true</c>.</summary>
    public bool Kaldir(int port, out string aciklama)
    {
        var r = _runner.Run(Netsh, SilArgs(port));
        aciklama = Aciklama(false, port, r);
        return r.Success || EslesenKuralYok((r.StdOut + " " + r.StdErr).Trim());
    }

    /// <summary>Kural var mı; sorgu başarısız olursa <c>false</c>.</summary>
    public bool VarMi(int port)
    {
        try
        {
            var r = _runner.Run(Netsh, GosterArgs(port));
            // A successful show command can still print the no-match text, so the output is
            // checked as well as the exit code.
            return r.Success && !EslesenKuralYok((r.StdOut + " " + r.StdErr).Trim());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>Kapsama göre kuralı uygular: yerel ağda açar, yalnız sunucuda kaldırır.</summary>
    public (bool Basarili, string Aciklama) Uygula(ErisimTuru tur, int port) =>
        tur == ErisimTuru.YerelAg ? (Ac(port, out var a), a) : (Kaldir(port, out var b), b);
}
