namespace Erp.Kurulum;

using System.IO.Compression;
using System.IO.Enumeration;

/// <summary>Gömülü paketi çıkarır ya da diskteki paketi kopyalar.</summary>
public static class Paket
{
    /// <summary>Paketin uygulama kısmı.</summary>
    public const string AppKlasoru = "app";

    /// <summary>Paketin otomatik güncelleyicisi.</summary>
    public const string GuncelleyiciKlasoru = "updater";

    /// <summary>Verilen göreli yol kurulumda korunacak dosyalardan biri mi?
    /// Profilin korunan dosya ve klasörleri; <see cref="UrunProfili.YerelJsonKorunur"/> ise
    /// uygulama kökündeki <c>appsettings.*.json</c> dosyaları da.</summary>
    public static bool Korunur(UrunProfili p, string goreliYol)
    {
        if (string.IsNullOrWhiteSpace(goreliYol)) { return false; }
        // Backslashes are normalized and the leading slash is dropped, so zip names and
        // disk-relative paths compare the same way.
        string normal = goreliYol.Replace('\\', '/').TrimStart('/');
        if (p.YerelJsonKorunur && !normal.Contains('/')
            && FileSystemName.MatchesSimpleExpression("appsettings.*.json", normal)) { return true; }
        foreach (string dosya in p.KorunanDosyalar)
        {
            if (normal.Equals(dosya, StringComparison.OrdinalIgnoreCase)) { return true; }
        }
        foreach (string klasor in p.KorunanKlasorler)
        {
            // The trailing slash means only files inside the folder match. A file named "keys" or
            // a folder "keysX" is not protected.
            if (normal.StartsWith(klasor + "/", StringComparison.OrdinalIgnoreCase)) { return true; }
        }
        return false;
    }

    /// <summary>Giriş adını hedef köküne ve göreli yola böler. Hedef dışına çıkanlar null döner.</summary>
    public static (string HedefAdi, string GoreliYol)? Ayristir(string? girdiAdi)
    {
        if (string.IsNullOrWhiteSpace(girdiAdi)) { return null; }
        string normal = girdiAdi.Replace('\\', '/').TrimStart('/');
        // Zip directory entries end with a slash and carry no data, so they are skipped.
        if (normal.EndsWith('/')) { return null; }
        // Names containing "../" are rejected here. Cikar also checks the resolved path against
        // the root.
        if (normal.Contains("../", StringComparison.Ordinal)) { return null; }
        foreach (string hedefAdi in new[] { AppKlasoru, GuncelleyiciKlasoru })
        {
            string on = hedefAdi + "/";
            if (normal.StartsWith(on, StringComparison.OrdinalIgnoreCase))
            {
                string goreli = normal[on.Length..];
                // A bare "app/" prefix with nothing after it gives null. Names under neither root,
                // for example "readme.txt", also give null at the end.
                return string.IsNullOrWhiteSpace(goreli) ? null : (hedefAdi, goreli);
            }
        }
        return null;
    }

    /// <summary>Gömülü paketi akış olarak açar; gömülü paket yoksa null döner.</summary>
    public static Stream? GomuluAc(UrunProfili p) => p.PaketDerlemesi?.GetManifestResourceStream(p.PaketKaynakAdiEtkin);

    /// <summary>Aynı klasörde uygulamanın exe'sini içeren bir app klasörü varsa bu klasörü kaynak olarak verir.</summary>
    public static string? DiskKaynagi(UrunProfili p, string exeKlasoru)
    {
        return File.Exists(Path.Combine(exeKlasoru, AppKlasoru, p.UygulamaExe)) ? exeKlasoru : null;
    }

    /// <summary>Hedef köklerle anahtarlanan hedef tanımı.</summary>
    /// <param name="Kok">Dosyanın çıkacağı kök klasör.</param>
    /// <param name="Korunur">Göreli yola göre korunup korunmayacağı.</param>
    public sealed record Hedef(string Kok, Func<string, bool> Korunur);

    /// <summary>
    /// Paketi hedef köklere çıkarır; kök dışına çıkan girişler ve hedefte zaten olan korunan dosyalar atlanır.
    /// </summary>
    /// <returns>Yazılan dosya sayısı.</returns>
    public static int Cikar(Stream zip, IReadOnlyDictionary<string, Hedef> hedefler, Action<string>? atlandi = null)
    {
        int yazilan = 0;
        using ZipArchive arsiv = new(zip, ZipArchiveMode.Read, leaveOpen: true);
        foreach (ZipArchiveEntry girdi in arsiv.Entries)
        {
            (string hedefAdi, string goreli)? parcalar = Ayristir(girdi.FullName);
            // Entries whose root is missing from hedefler are skipped, so callers can extract only
            // the app or only the updater.
            if (parcalar is null || !hedefler.TryGetValue(parcalar.Value.hedefAdi, out Hedef? hedef)) { continue; }
            string hedefYol = Path.GetFullPath(Path.Combine(hedef.Kok, parcalar.Value.goreli.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator stops a sibling such as C:\Prog\app2 from passing as inside
            // C:\Prog\app.
            string kok = Path.GetFullPath(hedef.Kok).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // This catches escapes that the name check does not, such as a trailing ".." segment
            // or rooted parts.
            if (!hedefYol.StartsWith(kok, StringComparison.OrdinalIgnoreCase)) { continue; }
            // Protected files are skipped only when they already exist. A first install still
            // writes their defaults.
            if (hedef.Korunur(parcalar.Value.goreli) && File.Exists(hedefYol))
            {
                atlandi?.Invoke(parcalar.Value.goreli);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(hedefYol)!);
            // Every file that is not protected replaces the installed copy.
            girdi.ExtractToFile(hedefYol, overwrite: true);
            yazilan++;
        }
        return yazilan;
    }

    /// <summary>Kaynak klasördeki tüm dosyaları hedef köke kopyalar; hedefte zaten olan korunan dosyalar atlanır.</summary>
    public static int Kopyala(string kaynakKok, string hedefKok, Func<string, bool> korunur, Action<string>? atlandi = null)
    {
        // A missing source root copies nothing and returns 0.
        if (!Directory.Exists(kaynakKok)) { return 0; }
        int yazilan = 0;
        string kok = Path.GetFullPath(kaynakKok).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (string yol in Directory.EnumerateFiles(kaynakKok, "*", SearchOption.AllDirectories))
        {
            // The relative path uses the platform separator here. Korunur normalizes backslashes
            // itself, so both separator forms match.
            string goreli = Path.GetFullPath(yol)[kok.Length..];
            string hedef = Path.Combine(hedefKok, goreli);
            if (korunur(goreli) && File.Exists(hedef))
            {
                atlandi?.Invoke(goreli);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(hedef)!);
            File.Copy(yol, hedef, overwrite: true);
            yazilan++;
        }
        return yazilan;
    }
}
