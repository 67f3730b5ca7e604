using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Erp.Kurulum;

/// <summary>Ürüne özgü ek seçenek.</summary>
public sealed record EkSecenek
{
    public required string Ad { get; init; }
    /// <summary>Seçeneğin eşleştirmede de kabul edilen diğer adları.</summary>
    public IReadOnlyList<string> TakmaAdlar { get; init; } = Array.Empty<string>();
    public bool DegerAlir { get; init; } = true;
    public string? DegerAdi { get; init; } = "<değer>";
    public required string Aciklama { get; init; }
    /// <summary>Girilen değer geçersizse hata mesajı döner, geçerliyse null.</summary>
    public Func<string, string?>? Dogrula { get; init; }

    public bool Eslesir(string arguman)
        => string.Equals(arguman, Ad, StringComparison.OrdinalIgnoreCase)
           || TakmaAdlar.Any(t => string.Equals(arguman, t, StringComparison.OrdinalIgnoreCase));
}
