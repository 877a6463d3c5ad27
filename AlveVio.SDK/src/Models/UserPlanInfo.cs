namespace AlveVio.SDK.Models;

/// <summary>
/// Kullanıcının aktif plan bilgileri.
/// Bu model sadece mevcut plan tanımını ve tarih aralığını döner.
/// </summary>
public sealed class UserPlanInfo
{
    public int PlanId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public DateTime StartDate { get; init; }
    public DateTime EndDate { get; init; }

    /// <summary>
    /// As with licences, only DateTime.MaxValue as EndDate means no end, and ToString then prints
    /// "Süresiz".
    /// </summary>
    public bool IsLimited => EndDate < DateTime.MaxValue;

    public override string ToString() =>
        $"{Name} ({Code}) — {StartDate:yyyy-MM-dd} → {(IsLimited ? EndDate.ToString("yyyy-MM-dd") : "Süresiz")}";
}
