/*
 * Immutable records for an account's portfolio snapshot, each position it holds, and a named list
 * of symbol codes. String and list members default to empty values rather than null.
 */
namespace AlveVio.SDK.Models;

public sealed record PortfolioUpdate
{
    public string BrokerageCode { get; init; } = string.Empty;
    public string AccountNumber { get; init; } = string.Empty;
    public DateTime DateTime { get; init; }
    public decimal AccountBalance { get; init; }
    public decimal CashAmount { get; init; }
    public decimal T1NetCashAmount { get; init; }
    public decimal T2NetCashAmount { get; init; }
    public decimal Overall { get; init; }
    public decimal StockOverall { get; init; }
    public decimal TotalProfit { get; init; }
    /// <summary>
    /// When no positions are given, this holds a shared empty array.
    /// </summary>
    public IReadOnlyList<PortfolioPosition> Positions { get; init; } = Array.Empty<PortfolioPosition>();
}

public sealed record PortfolioPosition
{
    public string Symbol { get; init; } = string.Empty;
    public int Lot { get; init; }
    public int Sellable { get; init; }
    public decimal ProfitRate { get; init; }
}

public sealed record SymbolList(int Id, string Name, IReadOnlyList<string> SymbolCodes);
