/*
 * Runs the installer end to end: it checks the product profile, the options and admin rights, then
 * gathers what a previous install left behind before branching into install/update or uninstall.
 * That evidence is the existing service's command line, the port in its --urls, the raw install
 * record and the folder that still holds the app exe. Installing opens the package (embedded zip
 * or a folder beside the exe) and refuses one carrying machine settings or secrets. It then picks
 * folder, port and listen host, asks for confirmation, stops the service and processes, writes
 * files while skipping protected ones, registers the service, sets up the updater, writes the
 * record, starts the service and waits for /health. Uninstalling stops and deletes the service and
 * the updater task but leaves program files. Product specifics arrive through profile hooks and
 * every side effect through KurulumOrtami, so the Calisma fields must be filled by its
 * CalistirAsync before KurAsync or Kaldir run.
 */
namespace Erp.Kurulum;

using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Kurulum aracı: seçenekleri çözer; ürünü kurar, günceller ya da kaldırır. Ürüne özel her şey
/// <see cref="UrunProfili"/>'nden, dış dünya <see cref="KurulumOrtami"/>'ndan gelir.
/// </summary>
public static partial class KurulumAraci
{
    /// <summary>Aracı çalıştırır; sonuç bir <see cref="CikisKodu"/>.</summary>
    public static async Task<int> CalistirAsync(UrunProfili profil, string[] args, KurulumOrtami? ortam = null)
    {
        // With no environment given, the real machine is used; tests pass a fake one here.
        ortam ??= KurulumOrtami.Gercek();
        try
        {
            // A fresh Calisma per call keeps the per-run fields from carrying over between runs.
            return await new Calisma(profil, ortam).CalistirAsync(args);
        }
        catch (Exception hata)
        {
            // A failing step (sc.exe, schtasks, disk) ends the run with its message, not a stack trace.
            ortam.Cikti.WriteLine("HATA: " + hata.Message);
            return CikisKodu.Hata;
        }
    }

    /// <summary>Bir çalıştırmanın durumu: seçenekler ve önceki kurulumdan bulunanlar.</summary>
    private sealed class Calisma(UrunProfili p, KurulumOrtami o)
    {
        /// <summary>
        /// Assigned in CalistirAsync before KurAsync, Kaldir or Onaylandi read it; the null! only
        /// silences the compiler until then.
        /// </summary>
        private Secenekler s = null!;
        private string servis = "";
        /// <summary>
        /// Decides whether the service is stopped, updated or deleted, and makes the run count as
        /// an update even when no old folder is found.
        /// </summary>
        private bool servisVar;
        /// <summary>
        /// The existing service's raw command line, or null when no service of that name exists.
        /// </summary>
        private string? eskiBin;
        /// <summary>
        /// Port taken from the --urls in eskiBin; null when there is no service or no readable
        /// port.
        /// </summary>
        private int? eskiPort;
        private KurulumKaydi kayit = null!;
        /// <summary>
        /// Raw text of the install record, or null when absent or unreadable; the install hook
        /// receives "" in its place.
        /// </summary>
        private string? kayitMetni;
        /// <summary>
        /// Previous install folder, but only if it still contains the app exe.
        /// </summary>
        private string? mevcut;
        /// <summary>
        /// Computed from the primary-constructor profile and ProgramData root, so it is known
        /// before any option is parsed.
        /// </summary>
        private readonly string guncelleyiciKlasoru = Guncelleyici.Klasor(p, o.ProgramDataKoku);

        private void Yaz(string satir) => o.Cikti.WriteLine(satir);

        /// <summary>
        /// Notes marked as warnings get the same "UYARI: " prefix used for other warnings.
        /// </summary>
        private void Yaz(KancaNotu not) => Yaz((not.Uyari ? "UYARI: " : "") + not.Metin);

        public async Task<int> CalistirAsync(string[] args)
        {
            if (p.Denetle() is { } profilHatasi)
            {
                Yaz("Ürün profili hatalı: " + profilHatasi);
                return CikisKodu.Hata;
            }
            // Option errors exit with GecersizSecenek, separate from the general Hata code, and
            // print a pointer to --yardim.
            s = Secenekler.Coz(args, p);
            if (s.Hata is not null)
            {
                Yaz(s.Hata);
                Yaz($"Seçenekler için: {p.KurulumExeAdi}.exe --yardim");
                return CikisKodu.GecersizSecenek;
            }
            if (s.Yardim)
            {
                Yaz(Secenekler.YardimMetni(p));
                return CikisKodu.Tamam;
            }

            Yaz($"{p.BaslikEtkin} — sürüm {p.SurumEtkin}");
            // Help is handled above this check, so --yardim works without elevation.
            if (!o.YoneticiMi())
            {
                Yaz("Kurulum yönetici yetkisi ister: «Yönetici olarak çalıştır» ile yeniden açın.");
                return CikisKodu.Hata;
            }

            // Trimming makes " ERP X " and "ERP X" name the same service in every later call.
            servis = s.ServisAdi.Trim();
            // The conflict check runs before any service is stopped, read further or deleted, so a
            // same-named service owned by another program is left alone.
            if (ServisKimligi.CakismaDenetle(p, servis, o.Scm) is { } cakisma)
            {
                Yaz(cakisma);
                return CikisKodu.Cakisma;
            }
            servisVar = o.Scm.Var(servis);
            eskiBin = servisVar ? o.Scm.BinYolu(servis) : null;
            eskiPort = UrlsPortu(eskiBin);
            // Record-writing failures only become warnings on the output; they do not stop the
            // run.
            kayit = new KurulumKaydi(p, o.ProgramDataKoku, uyari => Yaz("UYARI: " + uyari));
            kayitMetni = kayit.Oku();
            // Candidates are tried in order: the service's exe folder, the record's folder, then
            // the updater settings.
            mevcut = MevcutKurulum.Bul(p, servis, eskiBin, kayitMetni, o.ProgramDataKoku);

            return s.Kaldir ? Kaldir() : await KurAsync();
        }

        private async Task<int> KurAsync()
        {
            // Disposed at the end of the install; PaketiDenetle opens it with leaveOpen so the
            // same stream can be extracted later.
            using var zip = o.PaketAc(p);
            // The disk package is looked for only when nothing is embedded.
            var disk = zip is null ? Paket.DiskKaynagi(p, o.ExeKlasoru) : null;
            if (zip is null && disk is null)
            {
                Yaz($"Kurulum paketi bulunamadı: gömülü «{p.PaketKaynakAdiEtkin}» yok, " +
                    $"kurulumun yanında «{Paket.AppKlasoru}/{p.UygulamaExe}» de yok.");
                return CikisKodu.Hata;
            }
            // The package is checked before anything on the machine is touched, so a rejected
            // package changes nothing.
            if (PaketiDenetle(zip, disk) is { } sir)
            {
                Yaz(sir);
                return CikisKodu.PaketSirTasiyor;
            }

            // An explicit --klasor wins; otherwise an update reuses the folder found earlier, and
            // a first install uses the default. Example: an update run without --klasor keeps the
            // old folder even if the default differs.
            var klasor = Path.GetFullPath(s.KlasorVerildi ? s.Klasor : mevcut ?? s.Klasor);
            // Either an old folder or an existing service makes this an update.
            var guncelleme = mevcut is not null || servisVar;

            int port;
            // The old port is the running service's own, so it is kept without a free-port probe.
            if (guncelleme && !s.PortVerildi && eskiPort is { } eski) port = eski;
            else if (BosPort(s.BaslangicPortu) is { } bos) port = bos;
            else
            {
                // The printed range matches BosPort's 70 candidates: a start of 5230 reports
                // 5230-5299.
                Yaz($"Boş port bulunamadı ({s.BaslangicPortu}-{s.BaslangicPortu + 69}); --port ile başka bir aralık verin.");
                return CikisKodu.Hata;
            }

            // The profile hook may choose the host; with no hook or no decision the profile
            // default is used, and failing that the empty host.
            var karar = p.DinlemeKonagi?.Invoke(new DinlemeBaglami(p, s, eskiBin, eskiPort, port, kayitMetni ?? "", guncelleme));
            var konak = karar?.Konak ?? p.VarsayilanKonak ?? "";
            // An empty host means the app does not listen: no --urls, no health wait, no panel.
            var dinleme = konak.Length == 0 ? "" : $"http://{konak}:{port}";
            var adres = konak.Length == 0 ? ""
                : $"http://{(konak is "+" or "*" or "0.0.0.0" or "::" ? "127.0.0.1" : konak)}:{port}";
            var exe = Path.Combine(klasor, p.UygulamaExe);
            // The updater is installed only when the option does not disable it, the profile has
            // one and this service name owns the updater.
            var guncelleyici = !s.GuncelleyiciYok && p.Guncelleyici != GuncelleyiciTuru.Yok
                && ServisKimligi.GuncelleyiciSahibiMi(p, servis);

            // Read before files are overwritten, so the summary shows the version already on disk.
            var kurulu = guncelleme ? o.SurumOku(exe) : null;
            Yaz("");
            Yaz($"  Ürün           : {p.UrunAdi} {p.SurumEtkin}" + (kurulu is null ? "" : $" (kurulu: {kurulu})"));
            Yaz($"  İşlem          : {(guncelleme ? "güncelleme" : "ilk kurulum")}");
            Yaz($"  Klasör         : {klasor}");
            Yaz($"  Servis         : {servis} ({ServisKimligi.GorunenAd(p, servis)})");
            Yaz($"  Adres          : {(dinleme.Length == 0 ? "yok (uygulama dinlemez)" : dinleme)}");
            if (karar?.Not is { } not) Yaz($"                   {not}");
            Yaz($"  Güncelleme     : {(guncelleyici ? $"her gün {s.GuncellemeSaati}" : "kurulmayacak")}");
            Yaz($"  Dokunulmaz     : {p.KorunanVeri}");
            // Nothing has been changed before this point; declining returns Hata.
            if (!Onaylandi()) return CikisKodu.Hata;

            // The service and any processes running from the app and updater folders are stopped
            // first so their files can be overwritten.
            if (servisVar)
            {
                Yaz($"Servis durduruluyor: {servis}");
                o.Scm.Durdur(servis);
            }
            o.Surecler.Sonlandir(p.UygulamaAdi, [klasor]);
            o.Surecler.Sonlandir(Guncelleyici.SurecAdi(p), [guncelleyiciKlasoru]);

            // Maps a top-level package folder to its destination and the predicate that protects
            // existing files there; the updater folder is added only when the package itself
            // carries the updater.
            var hedefler = new Dictionary<string, Paket.Hedef>
            {
                [Paket.AppKlasoru] = new(klasor, g => Paket.Korunur(p, g)),
            };
            if (guncelleyici && p.Guncelleyici == GuncelleyiciTuru.PaketBolumu)
                hedefler[Paket.GuncelleyiciKlasoru] = new(guncelleyiciKlasoru, g => Guncelleyici.Korunur(p, g));
            var korunan = 0;
            var yazilan = 0;
            if (zip is not null)
            {
                // PaketiDenetle already read this stream, so it is rewound before extraction.
                zip.Position = 0;
                yazilan = Paket.Cikar(zip, hedefler, _ => korunan++);
            }
            else
            {
                // Disk mode copies each target's folder found under the package root beside the
                // installer.
                foreach (var (ad, hedef) in hedefler)
                    yazilan += Paket.Kopyala(Path.Combine(disk!, ad), hedef.Kok, hedef.Korunur, _ => korunan++);
            }
            Yaz($"Dosyalar yazıldı: {yazilan} dosya; {korunan} korunan dosyaya dokunulmadı.");
            // A message from this hook aborts with Hata after files are written but before the
            // service is registered or changed.
            if (p.DosyalarYazildi?.Invoke(new KurulumBaglami(p, s, klasor, guncelleme)) is { } dosyaHatasi)
            {
                Yaz(dosyaHatasi);
                return CikisKodu.Hata;
            }

            // Exe path quoted, --urls only when the app listens, always the Production
            // environment; UrlsPortu and MevcutKurulum parse this form on the next run.
            var bin = $"\"{exe}\"" + (dinleme.Length == 0 ? "" : $" --urls={dinleme}") + " --environment Production";
            o.Scm.KurVeyaGuncelle(servis, bin, ServisKimligi.GorunenAd(p, servis), p.Aciklama);
            Yaz(servisVar ? $"Servis güncellendi: {servis}" : $"Servis kuruldu: {servis}");

            GuncelleyiciyiKur(guncelleyici, klasor, exe);

            // Written before the service starts, with the port and the hook's extra fields; a
            // failed write only warns.
            kayit.Yaz(klasor, servis, port, karar?.KayitAlanlari, o.AclSertlestir);
            o.Scm.Baslat(servis);
            Yaz($"Servis başlatıldı: {servis}");
            // A non-listening app skips the listen hook and the health wait and finishes at once.
            if (dinleme.Length == 0) return Bitti(guncelleme, port, konak, adres);
            if (p.DinlemeAyarlandi?.Invoke(new DinlemeSonucu(p, s, eskiPort, port, konak, dinleme)) is { } dinlemeNotu)
                Yaz(dinlemeNotu);

            Yaz($"Servisin yanıt vermesi bekleniyor: {adres}/health");
            // Success needs /health to report this product code and exactly SurumEtkin; on failure
            // the service stays installed and running, but the exit code is SaglikDogrulanamadi.
            var (ok, detay) = await o.SaglikBekle(p, adres, p.SurumEtkin);
            if (!ok)
            {
                Yaz($"Servis doğrulanamadı: {detay}");
                return CikisKodu.SaglikDogrulanamadi;
            }
            Yaz($"Servis yanıt veriyor: {detay}");
            return Bitti(guncelleme, port, konak, adres);
        }

        private int Bitti(bool guncelleme, int port, string konak, string adres)
        {
            // The panel is the local address plus the wizard path; there is none when the app does
            // not listen.
            var panel = adres.Length == 0 ? null : adres + p.SihirbazYolu;
            Yaz("");
            Yaz(guncelleme ? $"{p.UrunAdi} güncellendi." : $"{p.UrunAdi} kuruldu.");
            if (panel is not null) Yaz($"  Panel          : {panel}");
            // The hook is told whether this was a first install (the negation of guncelleme).
            foreach (var satir in p.BasariSatirlari?.Invoke(new BasariBaglami(p, s, port, konak, adres, !guncelleme)) ?? [])
                Yaz(satir);
            Yaz("Sonraki adım: " + p.SonrakiAdim);
            // The browser opens only when a panel exists, --tarayici-yok is absent, and this is a
            // first install or the profile asks for the panel on updates too.
            if (panel is not null && !s.TarayiciYok && (!guncelleme || p.GuncellemedePanelAc))
            {
                var tarayici = o.TarayiciAc(panel);
                Yaz(tarayici is null
                    ? $"Tarayıcı açılamadı; paneli elle açın: {panel}"
                    : $"Panel tarayıcıda açıldı ({tarayici}).");
            }
            return CikisKodu.Tamam;
        }

        private void GuncelleyiciyiKur(bool guncelleyici, string klasor, string exe)
        {
            // The first matching branch wins; when the profile has no updater and the option is
            // absent, nothing is printed.
            if (s.GuncelleyiciYok)
                Yaz("Otomatik güncelleme kurulmadı (--guncelleyici-yok).");
            else if (!guncelleyici && p.Guncelleyici != GuncelleyiciTuru.Yok)
                Yaz($"Otomatik güncelleme kurulmadı: güncelleyici yalnız «{p.VarsayilanServis}» servisine bağlıdır.");
            else if (p.Guncelleyici == GuncelleyiciTuru.PaketBolumu)
            {
                // The folder is created and ACL-hardened before the settings inside it are
                // written.
                Directory.CreateDirectory(guncelleyiciKlasoru);
                o.AclSertlestir(guncelleyiciKlasoru);
                // A non-null result is the path where unreadable existing settings were backed up
                // before being replaced.
                if (Guncelleyici.AyarlariYaz(p, guncelleyiciKlasoru, klasor, servis) is { } yedek)
                    Yaz($"Okunamayan güncelleyici ayarı yedeklendi: {yedek}");
                // The scheduled task runs the updater's runner exe from the updater folder at the
                // chosen daily time, starting today.
                o.Gorevler.Kaydet(p.GuncelleyiciGorevAdi, Guncelleyici.GorevXml(p,
                    Path.Combine(guncelleyiciKlasoru, p.UygulayiciExe), s.GuncellemeSaati, DateTime.Today));
                Yaz($"Otomatik güncelleme görevi kaydedildi: {p.GuncelleyiciGorevAdi} (her gün {s.GuncellemeSaati}).");
            }
            else if (p.Guncelleyici == GuncelleyiciTuru.UygulamaKomutu && Guncelleyici.UygulamadaVar(p, klasor))
            {
                // The app's own command sets up updating; a failure is printed as a warning and
                // does not fail the install.
                var r = o.UygulamaKomutu(exe, p.GuncelleyiciKomutu(s.GuncellemeSaati));
                Yaz(r.Ok
                    ? $"Otomatik güncelleme kuruldu (her gün {s.GuncellemeSaati})."
                    : $"UYARI: otomatik güncelleme kurulamadı ({r.Kod}): {r.Ozet}");
            }
        }

        private int Kaldir()
        {
            // Uninstall needs at least a service or a record; with neither nothing is touched and
            // Hata is returned.
            if (!servisVar && kayitMetni is null)
            {
                Yaz($"Kaldırılacak kurulum bulunamadı: «{servis}» servisi yok, kurulum kaydı da yok.");
                return CikisKodu.Hata;
            }
            Yaz("");
            Yaz("  İşlem          : kaldırma");
            Yaz($"  Servis         : {servis}" + (servisVar ? "" : " (kayıtlı değil)"));
            Yaz($"  Klasör         : {mevcut ?? "bulunamadı"} (program dosyaları yerinde kalır)");
            Yaz($"  Dokunulmaz     : {p.KorunanVeri}");
            if (!Onaylandi()) return CikisKodu.Hata;

            if (servisVar)
            {
                Yaz($"Servis durduruluyor: {servis}");
                o.Scm.Durdur(servis);
            }
            // Without a known folder, an empty folder list is passed for the app's processes.
            o.Surecler.Sonlandir(p.UygulamaAdi, mevcut is null ? [] : [mevcut]);
            o.Surecler.Sonlandir(Guncelleyici.SurecAdi(p), [guncelleyiciKlasoru]);
            if (servisVar)
            {
                o.Scm.Sil(servis);
                Yaz($"Servis kaldırıldı: {servis}");
            }
            // The task is deleted only when this service name owns the updater, and the message
            // appears only when Sil reports a deletion.
            if (ServisKimligi.GuncelleyiciSahibiMi(p, servis) && o.Gorevler.Sil(p.GuncelleyiciGorevAdi))
                Yaz($"Otomatik güncelleme görevi silindi: {p.GuncelleyiciGorevAdi}");
            // The profile hook gets the old command line so it can undo what depended on it.
            if (p.Kaldirildi?.Invoke(new KaldirmaBaglami(p, s, eskiBin)) is { } not)
                Yaz(not);
            // The record goes last; program files are never deleted here.
            kayit.Sil();
            Yaz("");
            Yaz($"{p.UrunAdi} kaldırıldı.");
            if (mevcut is not null) Yaz($"  Program dosyaları yerinde bırakıldı: {mevcut}");
            Yaz($"  Dokunulmayan veri: {p.KorunanVeri}");
            return CikisKodu.Tamam;
        }

        /// <summary>Sessiz değilse ve girdi varsa onay ister; «h», «hayır» ya da girdi sonu iptal eder.</summary>
        private bool Onaylandi()
        {
            // Silent mode, or having no input reader, proceeds without asking.
            if (s.Sessiz || o.Girdi is null) return true;
            o.Cikti.Write("Devam edilsin mi? [E/h] ");
            var yanit = o.Girdi.ReadLine()?.Trim().ToLowerInvariant();
            // Only "h", "hayır", "hayir" or end of input cancel; an empty line (just Enter) trims
            // to "" and proceeds, as does any other answer.
            if (yanit is not null and not ("h" or "hayır" or "hayir")) return true;
            Yaz("İptal edildi; hiçbir şeye dokunulmadı.");
            return false;
        }

        /// <summary>Başlangıçtan itibaren 70 port içinde ilk boşu; yoksa null.</summary>
        private int? BosPort(int baslangic)
        {
            // At most 70 candidates, capped at 65535: a start of 65500 checks only 65500-65535.
            for (var aday = baslangic; aday < baslangic + 70 && aday <= 65535; aday++)
                if (o.PortBos(aday)) return aday;
            return null;
        }

        /// <summary>
        /// Paket, kurulu makinenin ayar ya da sırlarını taşıyor mu? Taşıyorsa iletisi, yoksa null.
        /// </summary>
        private string? PaketiDenetle(Stream? zip, string? disk)
        {
            using var arsiv = zip is null ? null : new ZipArchive(zip, ZipArchiveMode.Read, leaveOpen: true);
            // With a zip, disk is null and appKoku is never used for listing or reading.
            var appKoku = Path.Combine(disk ?? "", Paket.AppKlasoru);
            // Both sources yield paths relative to the app folder with forward slashes, so the
            // forbidden-file and hook checks see the same form either way.
            List<string> dosyalar = arsiv is not null
                ? arsiv.Entries.Select(g => Paket.Ayristir(g.FullName))
                    .Where(x => x?.HedefAdi == Paket.AppKlasoru).Select(x => x!.Value.GoreliYol).ToList()
                : Directory.EnumerateFiles(appKoku, "*", SearchOption.AllDirectories)
                    .Select(f => Path.GetRelativePath(appKoku, f).Replace('\\', '/')).ToList();
            // Reads a file under the app folder from whichever source is in use; null when it is
            // absent.
            string? Oku(string ad)
            {
                if (arsiv is null)
                    return File.Exists(Path.Combine(appKoku, ad)) ? File.ReadAllText(Path.Combine(appKoku, ad)) : null;
                using var akis = arsiv.GetEntry(Paket.AppKlasoru + "/" + ad)?.Open();
                return akis is null ? null : new StreamReader(akis).ReadToEnd();
            }

            // Forbidden names are compared case-insensitively against the whole relative path, not
            // just the file name.
            if (dosyalar.FirstOrDefault(d => p.PaketteYasakDosyalar.Contains(d, StringComparer.OrdinalIgnoreCase)) is { } yasak)
                return $"Paket «{yasak}» dosyasını taşıyor; bu dosya kurulu makinenin ayarıdır ve pakette olmamalı. " +
                       "Kurulum durduruldu; doğru paketi edinin.";
            // A missing appsettings.json gives null text, so every connection counts as empty and
            // passes.
            if (p.BosOlmasiGerekenBaglantilar.Count > 0)
            {
                var ayarlar = Oku("appsettings.json");
                try
                {
                    foreach (var ad in p.BosOlmasiGerekenBaglantilar)
                        if (!string.IsNullOrWhiteSpace(Baglanti(ayarlar, ad)))
                            return $"Paketteki appsettings.json ConnectionStrings:{ad} BOŞ DEĞİL — paket bağlantı sırrı taşıyor. " +
                                   "Kurulum durduruldu; doğru paketi edinin.";
                }
                catch (JsonException)
                {
                    return "Paketteki appsettings.json okunamadı (geçersiz JSON) — paket bozuk.";
                }
            }
            // The profile's own check sees the file list and a reader over the same source.
            return p.PaketDenetimi?.Invoke(new PaketIcerigi(dosyalar, ad => Oku(ad)!));
        }

        /// <summary>Ayar metnindeki <c>ConnectionStrings:{ad}</c> değeri; büyük/küçük harf duyarsız.</summary>
        private static string? Baglanti(string? json, string ad)
        {
            // Property names are matched case-insensitively at both levels, and comments and
            // trailing commas are accepted.
            if (json is null) return null;
            static JsonNode? Alan(JsonNode? o, string ad) =>
                (o as JsonObject)?.FirstOrDefault(x => x.Key.Equals(ad, StringComparison.OrdinalIgnoreCase)).Value;
            var deger = Alan(Alan(JsonNode.Parse(json, null, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            }), "ConnectionStrings"), ad);
            // Strings are returned as is; numbers, arrays and objects become JSON text, so they
            // count as non-empty. Example: {"ConnectionStrings":{"Ana":0}} yields "0" and is
            // rejected, while a JSON null yields null and passes.
            return deger is JsonValue v && v.TryGetValue<string>(out var metin) ? metin : deger?.ToJsonString();
        }
    }

    /// <summary>Servis komut satırındaki <c>--urls</c> değerinin ilk adresinin portu; yoksa null.</summary>
    private static int? UrlsPortu(string? bin)
    {
        var eslesme = bin is null ? Match.Empty : UrlsDeseni().Match(bin);
        return eslesme.Success && int.TryParse(eslesme.Groups[1].Value, out var port) && port is >= 1 and <= 65535
            ? port : null;
    }

    [GeneratedRegex(@"--urls=""?[a-z]+://(?:\[[^\]]*\]|[^\s/:;,""]*):(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex UrlsDeseni();
}
