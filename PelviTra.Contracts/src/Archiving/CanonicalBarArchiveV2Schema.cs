/*
 * Gives the fixed, ordered list of 37 Parquet column names for canonical bar events, from
 * schema_version through archived_at_utc, including revision, correction and source-cursor
 * columns.
 */
namespace PelviTra.Contracts.Archiving;

/// <summary>Canonical BarEvent Parquet schema V2, including provenance revision and cursor range.</summary>
public static class CanonicalBarArchiveV2Schema
{
    /// <summary>
    /// The collection expression is evaluated once in the static initializer, so every caller reads
    /// the same list in the same column order.
    /// </summary>
    public static IReadOnlyList<string> Columns { get; } =
    [
        "schema_version",
        "bar_id",
        "market",
        "segment",
        "symbol",
        "timeframe",
        "trading_date_day_number",
        "market_session",
        "open_time_utc",
        "close_time_utc",
        "open",
        "high",
        "low",
        "close",
        "volume",
        "volume_kind",
        "tick_count",
        "first_tick_time_utc",
        "last_tick_time_utc",
        "is_synthetic",
        "revision",
        "is_final",
        "calendar_version",
        "bar_engine_version",
        "source_cursor_start",
        "source_cursor_end",
        "metadata_completeness",
        "event_kind",
        "source_kind",
        "event_id",
        "previous_revision",
        "correction_reason",
        "correction_reason_detail",
        "emitted_at_utc",
        "source_shard_index",
        "source_shard_count",
        "archived_at_utc"
    ];
}
