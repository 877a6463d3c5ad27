/*
 * One page of price snapshot items for a tier, with the next cursor, a completion flag and UTC
 * times.
 */
using System;
using System.Collections.Generic;

namespace PelviTra.Contracts.MarketData;

public sealed record MarketDataPriceSnapshotPage(
    string Tier,
    IReadOnlyList<MarketDataPriceSnapshotItem> Items,
    long NextCursor,
    bool Complete,
    DateTime DataAsOfUtc,
    DateTime GeneratedAtUtc);
