namespace Erp.Kurulum;

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

/// <summary>
/// Kurulumun dokunduğu dış dünya: servis yöneticisi, süreçler, görevler, diskteki kökler, ağ ve
/// konsol. Testler <see cref="Sahte.SahteKurulumOrtami"/> ile sahtesini verir; verilmezse
/// <see cref="Gercek"/> kullanılır.
/// </summary>
public sealed class KurulumOrtami
{
    public required IServisYoneticisi Scm { get; init; }
    public required ISurecYoneticisi Surecler { get; init; }
    public required IGorevZamanlayici Gorevler { get; init; }
    public required Action<string> AclSertlestir { get; init; }
    public required string ProgramDataKoku { get; init; }
    public required string ExeKlasoru { get; init; }

    /// <summary>Gömülü paket; yoksa null ve paket kurulumun yanındaki klasörlerden alınır.</summary>
    public required Func<UrunProfili, Stream?> PaketAc { get; init; }
    public required Func<bool> YoneticiMi { get; init; }
    public required Func<int, bool> PortBos { get; init; }

    /// <summary>Profil, adres ve beklenen sürümle servisin sağlığını bekler.</summary>
    public required Func<UrunProfili, string, string, Task<(bool ok, string detay)>> SaglikBekle { get; init; }

    /// <summary>Adresi tarayıcıda açar; açan tarayıcının adı ya da null.</summary>
    public required Func<string, string?> TarayiciAc { get; init; }

    /// <summary>Dosyanın ürün sürümü; dosya yoksa null.</summary>
    public required Func<string, string?> SurumOku { get; init; }
    public required Func<string, string[], Komut.Sonuc> UygulamaKomutu { get; init; }
    public required TextWriter Cikti { get; init; }

    /// <summary>Onay sorusunun yanıtı; null ise soru sorulmaz.</summary>
    public TextReader? Girdi { get; init; }

    /// <summary>Bu makinenin değerleri.</summary>
    public static KurulumOrtami Gercek() => new()
    {
        Scm = ScServisYoneticisi.Ornek,
        Surecler = WindowsSurecYoneticisi.Ornek,
        Gorevler = SchtasksGorevZamanlayici.Ornek,
        AclSertlestir = Komut.AclSertlestir,
        ProgramDataKoku = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        ExeKlasoru = AppContext.BaseDirectory,
        PaketAc = Paket.GomuluAc,
        YoneticiMi = () => Environment.IsPrivilegedProcess,
        PortBos = PortBosMu,
        SaglikBekle = SaglikBekleAsync,
        TarayiciAc = TarayiciSecici.Ac,
        SurumOku = yol => File.Exists(yol) ? FileVersionInfo.GetVersionInfo(yol).ProductVersion : null,
        UygulamaKomutu = Komut.Calistir,
        Cikti = Console.Out,
        Girdi = Console.In,
    };

    /// <summary>Port loopback'te dinlenebiliyor mu?</summary>
    private static bool PortBosMu(int port)
    {
        try
        {
            var dinleyici = new TcpListener(IPAddress.Loopback, port);
            dinleyici.Start();
            dinleyici.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// <c>{adres}/health</c> yaklaşık saniyede bir, en çok 60 sn sorulur; yanıttaki <c>app</c> ürün
    /// kodu, <c>version</c> beklenen sürüm olunca tamam.
    /// </summary>
    private static async Task<(bool ok, string detay)> SaglikBekleAsync(UrunProfili p, string adres, string surum)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var sinir = DateTime.UtcNow.AddSeconds(60);
        var detay = "yanıt yok";
        while (true)
        {
            try
            {
                var yanit = JsonNode.Parse(await http.GetStringAsync(adres + "/health"));
                string? Alan(string ad) => yanit?[ad]?.ToString();
                detay = $"app={Alan("app")}, status={Alan("status")}, version={Alan("version")}";
                if (Alan("app") == p.UrunKodu && Alan("version") == surum) return (true, detay);
            }
            catch (Exception hata)
            {
                // Refused connections and half-started answers are expected while the service starts.
                detay = hata.Message;
            }
            if (DateTime.UtcNow >= sinir) return (false, detay);
            await Task.Delay(1000);
        }
    }
}
