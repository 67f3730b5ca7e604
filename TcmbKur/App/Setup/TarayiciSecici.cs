using System.Diagnostics;

namespace TcmbKur.App.Setup;

/// <summary>
/// Siteyi kurulu bir tarayıcıda açar.
/// </summary>
/// <remarks>
/// Sıra: Edge önce, Chrome sonra, Firefox en sonda. Hiçbiri bulunamazsa ya da
/// başlatılamazsa <c>ShellExecute</c> ile varsayılan işleyiciye düşülür.
/// </remarks>
public static class TarayiciSecici
{
    /// <summary>
    /// Order sets priority: Edge, then Chrome, then Firefox, and within one browser the folders are
    /// tried in this listed order; Sec returns the first existing file, so reordering changes which
    /// browser opens.
    /// </summary>
    private static readonly (string Ad, string EnvAnahtar, string GoreliYol)[] Kaynaklar =
    [
        ("Edge", "ProgramFiles(x86)", @"Microsoft\Edge\Application\msedge.exe"),
        ("Edge", "ProgramFiles", @"Microsoft\Edge\Application\msedge.exe"),
        ("Chrome", "ProgramFiles", @"Google\Chrome\Application\chrome.exe"),
        ("Chrome", "ProgramFiles(x86)", @"Google\Chrome\Application\chrome.exe"),
        ("Chrome", "LocalAppData", @"Google\Chrome\Application\chrome.exe"),
        ("Firefox", "ProgramFiles", @"Mozilla Firefox\firefox.exe"),
        ("Firefox", "ProgramFiles(x86)", @"Mozilla Firefox\firefox.exe"),
    ];

    /// <summary>Denenecek sıra; ortam değişkeni boş olan kaynaklar atlanır.</summary>
    public static IReadOnlyList<Aday> Adaylar(Func<string, string> ortam)
    {
        List<Aday> adaylar = [];
        foreach ((string ad, string anahtar, string goreli) in Kaynaklar)
        {
            // The lookup is injected so tests can supply fake environment values; an unset
            // variable yields null and is skipped like a blank one.
            string taban = ortam(anahtar);
            if (!string.IsNullOrWhiteSpace(taban))
            {
                adaylar.Add(new Aday(ad, Path.Combine(taban, goreli)));
            }
        }
        return adaylar;
    }

    /// <summary>
    /// Dosyası var olan ilk aday; hiçbiri yoksa null döner.
    /// </summary>
    /// <param name="varMi">Dosyanın varlığını sınar (<c>File.Exists</c> ya da sahte).</param>
    public static Aday? Sec(IReadOnlyList<Aday> adaylar, Func<string, bool> varMi)
    {
        // Returns null when the list is empty or no file exists, which makes Komut fall back to
        // the shell.
        return adaylar.FirstOrDefault(a => varMi(a.Yol));
    }

    /// <summary>
    /// Adaya ve adrese göre başlatma bilgisi; aday yoksa adres kabukla açılır.
    /// </summary>
    public static Baslatma Komut(Aday? aday, string adres)
    {
        if (aday is not null)
        {
            return new Baslatma(aday.Yol, adres, KabukKullan: false);
        }

        // With shell execution the address itself is the file to open, so the system's default
        // handler for the link is used and no arguments are passed.
        return new Baslatma(adres, "", KabukKullan: true);
    }

    /// <summary>
    /// En iyi hazır tarayıcıda açar; başlatılamazsa varsayılan işleyiciye
    /// düşer. Açan tarayıcının adı döner; hiçbiri başlamazsa null.
    /// </summary>
    public static string? Ac(string adres)
    {
        Aday? aday = Sec(Adaylar(Environment.GetEnvironmentVariable), File.Exists);
        Baslatma komut = Komut(aday, adres);
        try
        {
            var psi = new ProcessStartInfo(komut.Dosya, komut.Arguman)
            {
                UseShellExecute = komut.KabukKullan,
            };
            Process.Start(psi)?.Dispose();
            // A null result from Process.Start still counts as success here.
            return aday?.Ad ?? "varsayılan";
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            // Only a failed browser start gets a second try; if the shell launch itself failed,
            // retrying it would repeat the same call.
            if (aday is null)
            {
                return null;
            }

            try
            {
                var psi = new ProcessStartInfo(adres) { UseShellExecute = true };
                Process.Start(psi)?.Dispose();
                return "varsayılan";
            }
            catch
            {
                return null;
            }
        }
    }

    public sealed record Aday(string Ad, string Yol);

    public readonly record struct Baslatma(string Dosya, string Arguman, bool KabukKullan);
}
