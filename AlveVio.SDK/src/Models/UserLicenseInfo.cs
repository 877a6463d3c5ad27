/*
 * Details of one license a user holds, with a quantity and a date range.
 */
namespace AlveVio.SDK.Models;

/// <summary>
/// Kullanıcının sahip olduğu bir lisansın detayları.
/// </summary>
public sealed class UserLicenseInfo
{
    public int LicenseId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public int Quantity { get; init; }
    public DateTime StartDate { get; init; }
    public DateTime EndDate { get; init; }

    /// <summary>
    /// An EndDate of DateTime.MaxValue marks an open-ended license. In that case ToString prints
    /// "Süresiz" in place of an end date.
    /// </summary>
    public bool IsLimited => EndDate < DateTime.MaxValue;

    public override string ToString() =>
        $"{Name} ({Code}) x{Quantity} — {StartDate:yyyy-MM-dd} → {(IsLimited ? EndDate.ToString("yyyy-MM-dd") : "Süresiz")}";
}
