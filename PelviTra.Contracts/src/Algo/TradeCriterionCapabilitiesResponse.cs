/*
 * Reports how many trade criteria are used, an optional maximum and remainder, and whether more
 * may be created.
 */
namespace PelviTra.Contracts.Algo;

public sealed record TradeCriterionCapabilitiesResponse
{
    /// <summary>
    /// Nullable, unlike the required Unlimited flag beside it.
    /// </summary>
    public int? MaximumCriteria { get; init; }

    public required int UsedCriteria { get; init; }

    public int? RemainingCriteria { get; init; }

    public required bool Unlimited { get; init; }

    public required bool CanCreate { get; init; }
}
