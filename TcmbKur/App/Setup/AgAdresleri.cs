using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TcmbKur.App.Setup;

/// <summary>
/// Makinenin yerel IPv4 adresleri ve bu adreslerden kurulan bağlantı adresleri.
/// </summary>
public static class AgAdresleri
{
    /// <summary>
    /// Aday adreslerden uygun IPv4 adreslerini sırasıyla ve yinelemeden ayıklar.
    /// Boş, ayrıştırılamayan, IPv4 olmayan, loopback, <c>169.254.x</c> ve <c>0.x</c>
    /// adresler atlanır.
    /// </summary>
    public static string[] Ayikla(IEnumerable<string> adaylar)
    {
        var cikti = new List<string>();
        foreach (var ad in adaylar)
        {
            var metin = (ad ?? "").Trim();
            if (metin.Length == 0)
            {
                continue;
            }

            // TryParse also accepts IPv6, so the family check is what keeps the result IPv4-only.
            if (!IPAddress.TryParse(metin, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            {
                continue; // yalnız IPv4
            }

            if (IPAddress.IsLoopback(ip))
            {
                continue;
            }

            var bayt = ip.GetAddressBytes();
            // Skips 169.254.x.x link-local addresses and any 0.x.x.x address, including 0.0.0.0.
            if ((bayt[0] == 169 && bayt[1] == 254) || bayt[0] == 0)
            {
                continue; // bağlantı-yerel / geçerli olmayan adres
            }

            var sonuc = ip.ToString();
            // Compares the normalized text, so duplicates are dropped and the first occurrence
            // keeps its place in the order.
            if (!cikti.Contains(sonuc, StringComparer.Ordinal))
            {
                cikti.Add(sonuc);
            }
        }

        return cikti.ToArray();
    }

    /// <summary>Çalışır durumdaki arayüzlerin yerel IPv4 adresleri. Loopback ve tünel
    /// arayüzleri atlanır; arayüzler okunamazsa boş dizi döner.</summary>
    public static string[] Yerel()
    {
        var adaylar = new List<string>();
        try
        {
            foreach (var arayuz in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Kapalı, loopback ve tünel arayüzleri atlanır.
                if (arayuz.OperationalStatus != OperationalStatus.Up
                    || arayuz.NetworkInterfaceType is NetworkInterfaceType.Loopback
                        or NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                foreach (var adres in arayuz.GetIPProperties().UnicastAddresses)
                {
                    // Adds every unicast address without filtering; Ayikla then removes IPv6,
                    // loopback and link-local entries.
                    adaylar.Add(adres.Address.ToString());
                }
            }
        }
        catch (NetworkInformationException)
        {
            return Array.Empty<string>();
        }

        return Ayikla(adaylar);
    }

    /// <summary>Her yerel adres için <c>http://adres:port</c>; geçersiz port yerine
    /// <see cref="ErisimKapsami.VarsayilanPort"/> kullanılır.</summary>
    public static string[] Baglantilar(int port)
    {
        var p = ErisimKapsami.GecerliPort(port) ? port : ErisimKapsami.VarsayilanPort;
        return Yerel()
            .Select(ip => string.Create(CultureInfo.InvariantCulture, $"http://{ip}:{p}"))
            .ToArray();
    }
}
