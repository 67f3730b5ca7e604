namespace Erp.Kurulum.Sahte;

public sealed class SahteSurecler : ISurecYoneticisi
{
    public List<(string SurecAdi, string[] Klasorler)> Cagrilar { get; } = [];
    public int Sonlandir(string surecAdi, IEnumerable<string> klasorler)
    {
        Cagrilar.Add((surecAdi, klasorler.ToArray()));
        return 0;
    }
    public bool Hedeflendi(string surecAdi, string exeYolu) =>
        Cagrilar.Any(c => c.SurecAdi == surecAdi && SurecSecici.HedefMi(exeYolu, c.Klasorler));
}

public sealed class SahteGorevler : IGorevZamanlayici
{
    public Dictionary<string, string> Gorevler { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Silinen { get; } = [];
    /// <summary>
    /// Task names are case-insensitive, and saving an existing name overwrites its XML.
    /// </summary>
    public void Kaydet(string ad, string xml) => Gorevler[ad] = xml;
    /// <summary>
    /// Every delete is logged, and the result tells whether the task existed.
    /// </summary>
    public bool Sil(string ad) { Silinen.Add(ad); return Gorevler.Remove(ad); }
}
