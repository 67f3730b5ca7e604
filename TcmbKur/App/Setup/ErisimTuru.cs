namespace TcmbKur.App.Setup;

/// <summary>
/// Panelin dinleme kapsamı: yalnız bu sunucu ya da yerel ağ.
/// </summary>
public enum ErisimTuru
{
    /// <summary>Varsayılan: panele yalnız bu sunucudan erişilir.</summary>
    YalnizSunucu = 0,

    /// <summary>Panele yerel ağdaki makinelerden de erişilir.</summary>
    YerelAg = 1,
}
