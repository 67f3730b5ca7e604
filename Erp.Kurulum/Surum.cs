namespace Erp.Kurulum;

/// <summary>Sürüm metinleri.</summary>
public static class Surum
{
    /// <summary>
    /// Derleme bilgisini (<c>+</c> sonrası) atar ve kırpar: <c>1.2.3+abc</c> → <c>1.2.3</c>;
    /// boşsa <c>0.0.0</c>.
    /// </summary>
    public static string Sadelestir(string? surum)
    {
        var sade = (surum ?? "").Split('+')[0].Trim();
        return sade.Length == 0 ? "0.0.0" : sade;
    }
}
