/*
 * Same page shape as the unversioned page, but it adds a contract version and carries V2 items
 * with extra timestamps.
 */
using System;
using System.Collections.Generic;

namespace PelviTra.Contracts.MarketData;

public sealed record MarketDataPriceSnapshotPageV2(
    int ContractVersion,
    string Tier,
    IReadOnlyList<MarketDataPriceSnapshotItemV2> Items,
    long NextCursor,
    bool Complete,
    DateTime DataAsOfUtc,
    DateTime GeneratedAtUtc);
