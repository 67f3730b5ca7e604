using Erp.Kurulum;
using Erp.Kurulum.Sahte;
using TcmbKur.App.Setup;
using TcmbKur.Kurulum;

namespace Kurulum.Testler;

/// <summary>netsh yerine geçen çalıştırıcı: komutları kaydeder, silmede kural yokmuş gibi yanıt verir.</summary>
public sealed class KayitliSurec : IProcessRunner
{
    public List<string> Komutlar { get; } = [];

    public CommandResult Run(string fileName, string arguments)
    {
        Komutlar.Add(arguments);
        return arguments.Contains(" delete ")
            ? new CommandResult(1, "No rules match the specified criteria.", "")
            : new CommandResult(0, "Ok.", "");
    }
}

public static class Yardimci
{
    public static readonly string[] AgAdresleri = ["http://192.0.2.10:5230"];

    /// <summary>TCMB Kur profiliyle sahte ortam; netsh komutları <paramref name="netsh"/>'e düşer.</summary>
    public static SahteKurulumOrtami Ortam(out KayitliSurec netsh)
    {
        var surec = netsh = new KayitliSurec();
        return new SahteKurulumOrtami(TcmbKurProfili.Olustur(surec, _ => AgAdresleri));
    }

    /// <summary>
    /// Çalışma klasörüne göreli yol: seçenek çözücü '/' ile başlayan değeri anahtar sayar.
    /// </summary>
    public static string Goreli(string yol) => Path.GetRelativePath(Environment.CurrentDirectory, yol);

    /// <summary>Uygulamanın kurulu olduğu bir klasör ve onu çalıştıran servis.</summary>
    public static string Kurulu(SahteKurulumOrtami o, int port)
    {
        var klasor = o.Klasor("uygulama");
        Directory.CreateDirectory(klasor);
        File.WriteAllText(Path.Combine(klasor, o.Profil.UygulamaExe), "ESKI-EXE");
        o.Scm = SahteScm.Canli(o.Profil, klasor, port);
        return klasor;
    }
}
