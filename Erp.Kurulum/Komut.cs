using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Erp.Kurulum;

/// <summary>Dış programları tırnak makarasına düşmeden, argümanları tek tek
/// vererek çalıştırır.</summary>
public static class Komut
{
    public sealed record Sonuc(int Kod, string Cikti, string Hata)
    {
        /// <summary>Çıkış kodu sıfırsa başarılıdır.</summary>
        public bool Ok => Kod == 0;

        /// <summary>İlk anlaşılır parça; hata çıktısı önceliklidir.</summary>
        public string Ozet => string.IsNullOrWhiteSpace(Hata) ? Cikti.Trim() : Hata.Trim();
    }

    /// <summary>Bir dış programı iki dakikalık zaman aşımıyla çalıştırır;
    /// çıkana dek bekleyip standart çıktı ile hata çıktısını birlikte
    /// döner.</summary>
    public static Sonuc Calistir(string exe, params string[] argv)
        => Calistir(exe, TimeSpan.FromMinutes(2), argv);

    public static Sonuc Calistir(string exe, TimeSpan zamanAsimi, params string[] argv)
    {
        // UseShellExecute must be false for output and error redirection to work.
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList passes each argument separately, so spaces or quotes inside a value need no
        // escaping.
        foreach (var a in argv) psi.ArgumentList.Add(a);

        using var p = Process.Start(psi)
            ?? throw new InvalidOperationException($"{exe} başlatılamadı.");
        // Both streams are read asynchronously before waiting, so a child that fills one pipe
        // buffer cannot block while we wait for it to exit.
        var cikti = p.StandardOutput.ReadToEndAsync();
        var hata = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(zamanAsimi))
        {
            // The process may exit between the wait and the kill, so an exception here is ignored.
            try { p.Kill(entireProcessTree: true); } catch { /* ölmüş olabilir. */ }
            // Code -1 marks a timeout; any output read so far is dropped.
            return new Sonuc(-1, "", $"{Path.GetFileName(exe)} zaman aşımına uğradı.");
        }
        // Both reads finish once the process has exited and its pipes close.
        return new Sonuc(p.ExitCode, cikti.GetAwaiter().GetResult(), hata.GetAwaiter().GetResult());
    }

    /// <summary>Sistem dizinindeki yerleşik bir araç — icacls, reg, sc...</summary>
    public static string Sistem(string ad)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), ad);

    /// <summary>Bir klasörün izinlerini <b>devralmayı keserek</b>
    /// sertleştirir: yalnız yöneticiler ve sistem tam yetki alır.
    /// icacls başarısız olursa hata fırlatır.</summary>
    public static void AclSertlestir(string klasor)
    {
        var r = Calistir(Sistem("icacls.exe"), klasor,
            "/inheritance:r",
            "/grant", "*S-1-5-32-544:(OI)(CI)F",   // Yöneticiler
            "/grant", "*S-1-5-18:(OI)(CI)F");      // SYSTEM
        if (!r.Ok)
            throw new InvalidOperationException($"{klasor} izinleri sertleştirilemedi (icacls.exe {r.Kod}): {r.Ozet}");
    }
}
