/*
 * Builds an in-memory zip laid out as an install package. It holds an app folder with the
 * profile's executable, appsettings.json and a stylesheet, an optional updater folder, then any
 * extra entries in the order given.
 */
using System.IO.Compression;

namespace Erp.Kurulum.Sahte;

public static class SahtePaket
{
    public static MemoryStream Uret(UrunProfili p, string? appsettings = null, bool updater = true,
        params (string ad, string icerik)[] ek)
    {
        // Without explicit appsettings, each name in BosOlmasiGerekenBaglantilar becomes an empty
        // connection string. For names A and B this gives {"ConnectionStrings":{"A":"","B":""}}.
        appsettings ??= "{\"ConnectionStrings\":{" + string.Join(',', p.BosOlmasiGerekenBaglantilar.Select(b => $"\"{b}\":\"\"")) + "}}";
        var ms = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed, and that disposal is
        // what finishes writing the zip.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            Yaz(zip, "app/" + p.UygulamaExe, "YENI-EXE");
            Yaz(zip, "app/appsettings.json", appsettings);
            Yaz(zip, "app/wwwroot/site.css", "css");
            if (updater)
            {
                Yaz(zip, "updater/" + p.UygulayiciExe, "UYGULAYICI");
                Yaz(zip, "updater/" + p.GuncelleyiciAyarDosyasi, "{}");
            }
            foreach (var (ad, icerik) in ek) Yaz(zip, ad, icerik);
        }
        // Rewinds so the caller reads the zip from its start.
        ms.Position = 0;
        return ms;
    }

    public static void Yaz(ZipArchive z, string ad, string icerik)
    {
        using var w = new StreamWriter(z.CreateEntry(ad).Open());
        w.Write(icerik);
    }
}
