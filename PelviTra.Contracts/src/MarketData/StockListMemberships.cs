/*
 * Code and name pairs, grouped into separate sector and index membership lists.
 */
using System.Collections.Immutable;

namespace PelviTra.Contracts.MarketData;

public sealed record StockListMembership(
    string Code,
    string Name);

public sealed record StockListMemberships(
    IReadOnlyList<StockListMembership> Sectors,
    IReadOnlyList<StockListMembership> Indices);
