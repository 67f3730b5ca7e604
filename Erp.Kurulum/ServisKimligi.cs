namespace Erp.Kurulum;

using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

/// <summary>
/// Servis adı ile görünen ad ayrı kavramlardır: servis adı varsayılan veya
/// `--servis` ile verilen tanımlayıcıdır, görünen ad ondan türetilir.
/// </summary>
public static class ServisKimligi
{
    /// <summary>Servis adı profilin varsayılan servisi mi?</summary>
    public static bool VarsayilanMi(UrunProfili p, string servisAdi)
        => string.Equals(servisAdi.Trim(), p.VarsayilanServis, StringComparison.OrdinalIgnoreCase);

    /// <summary>Windows'ta görünecek ad.
    /// Varsayılan servis için profilin görünen adı; aksi halde servis adının kendisi.</summary>
    public static string GorunenAd(UrunProfili p, string servisAdi)
        => VarsayilanMi(p, servisAdi) ? p.GorunenAdEtkin : servisAdi.Trim();

    /// <summary>Güncelleyici bu servisin sahibi mi? Yalnız varsayılan servis için evet.</summary>
    public static bool GuncelleyiciSahibiMi(UrunProfili p, string servisAdi)
        => VarsayilanMi(p, servisAdi);

    /// <summary>
    /// Çakışma denetimi. Adaylar:
    ///   1. servisAdi mevcut bir servis mi (ve bu ürünün programını mı çalıştırıyor)?
    ///   2. servisAdi mevcut bir servisin görünen adı olarak kullanılıyor mu?
    ///   3. İstenen görünen ad başka bir servisin adı ya da görünen adı mı?
    /// Çakışma yoksa null, varsa kullanıcıya gösterilecek açıklamayı döner.
    /// </summary>
    public static string? CakismaDenetle(UrunProfili p, string servisAdi, IServisYoneticisi scm)
    {
        // Trimmed once here so every lookup and comparison below uses the same name as GorunenAd
        // does.
        var istenen = servisAdi.Trim();
        var gorunen = GorunenAd(p, istenen);
        // An existing service under this name is only allowed when its binary file name matches
        // the product's executable; the directory is not compared.
        if (scm.Var(istenen))
        {
            var mevcutExe = ExeAdi(scm.BinYolu(istenen));
            if (mevcutExe is not null &&
                mevcutExe.Equals(p.UygulamaExe, StringComparison.OrdinalIgnoreCase))
                return null; // kendi servisi: engel değil
            return $"\"{istenen}\" adlı bir Windows servisi zaten var ve bu ürüne ait değil " +
                   $"(çalıştırdığı program: {mevcutExe ?? "okunamadı"}). " +
                   $"Başka bir servis adı verin: --servis \"<ad>\".";
        }

        // Windows rejects a service name that is already another service's display name, so this
        // is checked even when no service has this key.
        var baskaServis = scm.GorunenAddanAnahtar(istenen);
        if (baskaServis is not null)
            return $"\"{istenen}\" adı, \"{baskaServis}\" servisinin görünen adı olarak " +
                   $"kullanılıyor (Windows bunu yasaklar, sc.exe 1078). Başka bir servis adı verin: " +
                   $"--servis \"<ad>\".";

        // For a non-default service the display name equals the service name, so these extra
        // checks only run for the default one.
        if (!string.Equals(gorunen, istenen, StringComparison.OrdinalIgnoreCase))
        {
            if (scm.Var(gorunen))
                return $"Görünen ad \"{gorunen}\" başka bir servisin adı olarak " +
                       $"kullanılıyor (sc.exe 1078).";
            var baskaGorunen = scm.GorunenAddanAnahtar(gorunen);
            // A match on the requested service itself is not a conflict, since that service keeps
            // the same display name.
            if (baskaGorunen is not null && !string.Equals(baskaGorunen, istenen, StringComparison.OrdinalIgnoreCase))
                return $"Görünen ad \"{gorunen}\" zaten \"{baskaGorunen}\" servisinde " +
                       $"kullanılıyor (sc.exe 1078).";
        }

        return null;
    }

    /// <summary>
    /// Servisin çalıştırdığı programın dosya adını döner; okunamazsa null.
    /// </summary>
    public static string? ExeAdi(string? binYolu)
    {
        // A null or unparsable binary path yields null, which the caller reports as "okunamadı".
        var yol = MevcutKurulum.BinYolundanExe(binYolu);
        return yol is null ? null : Path.GetFileName(yol);
    }
}
