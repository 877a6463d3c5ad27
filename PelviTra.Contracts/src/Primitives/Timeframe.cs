/*
 * Represents a chart interval as a value type and parses it from text. TryParse turns each
 * accepted token into a canonical code: either a calendar code or a minute count with an m suffix.
 * Parse, the named presets and the JSON converter all go through it. Intraday values keep their
 * minute count for GetIntradayDuration, while calendar codes keep none.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelviTra.Contracts.Primitives;

/// <summary>
/// A chart or candle interval. Intraday values are stored as
/// positive minute counts and serialize as strings such as <c>5m</c> or <c>60m</c>.
/// Calendar-derived bars remain <c>1D</c>, <c>1W</c>, or <c>1M</c> instead of being
/// inferred from their exchange-dependent duration.
/// </summary>
[JsonConverter(typeof(TimeframeJsonConverter))]
public readonly record struct Timeframe : IEquatable<Timeframe>
{
    /// <summary>
    /// One day, 1440 minutes, is the largest intraday value; both 24h and 1440 reach it.
    /// </summary>
    private const int MaxIntradayMinutes = 24 * 60;

    /// <summary>
    /// A default instance has a null code and no minutes, which IsEmpty and ToString treat as
    /// empty.
    /// </summary>
    private readonly string code;
    private readonly int? minutes;

    private Timeframe(string code, int? minutes)
    {
        this.code = code;
        this.minutes = minutes;
    }

    public string Code => code;

    [JsonIgnore]
    public int? Minutes => minutes;

    [JsonIgnore]
    public bool IsIntraday => Minutes.HasValue;

    [JsonIgnore]
    public bool IsCalendarBased => !string.IsNullOrEmpty(Code) && !Minutes.HasValue;

    [JsonIgnore]
    public bool IsEmpty => string.IsNullOrEmpty(Code);

    /// <summary>
    /// Each preset runs Parse on every access instead of caching a value.
    /// </summary>
    public static Timeframe OneMinute => Parse("1m");

    public static Timeframe FiveMinutes => Parse("5m");

    public static Timeframe FifteenMinutes => Parse("15m");

    public static Timeframe OneHour => Parse("60m");

    public static Timeframe FourHours => Parse("240m");

    public static Timeframe OneDay => Parse("1D");

    public static Timeframe OneWeek => Parse("1W");

    public static Timeframe OneMonth => Parse("1M");

    public static Timeframe Parse(string value)
    {
        if (!TryParse(value, out var parsed))
        {
            throw new FormatException($"Unsupported timeframe '{value}'.");
        }

        return parsed;
    }

    public static bool TryParse(string value, out Timeframe timeframe)
    {
        timeframe = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var token = value.Trim();
        // Month is case-sensitive so that a lowercase m stays a minute suffix; day and week accept
        // either case.
        if (token is "M" or "1M")
        {
            timeframe = new Timeframe("1M", minutes: null);
            return true;
        }

        if (token.Equals("D", StringComparison.OrdinalIgnoreCase)
            || token.Equals("1D", StringComparison.OrdinalIgnoreCase))
        {
            timeframe = new Timeframe("1D", minutes: null);
            return true;
        }

        if (token.Equals("W", StringComparison.OrdinalIgnoreCase)
            || token.Equals("1W", StringComparison.OrdinalIgnoreCase))
        {
            timeframe = new Timeframe("1W", minutes: null);
            return true;
        }

        // Hours are tried before minutes and stored as minutes, so 4h becomes 240m and compares
        // equal to FourHours.
        if (TryParseHours(token, out var hours))
        {
            timeframe = CreateIntraday(hours);
            return true;
        }

        if (TryParseMinutes(token, out var parsedMinutes))
        {
            timeframe = CreateIntraday(parsedMinutes);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Throws for calendar codes and for an empty default instance, since neither has a minute
    /// count.
    /// </summary>
    public TimeSpan GetIntradayDuration()
    {
        if (Minutes is not { } value)
        {
            throw new InvalidOperationException($"{Code} is exchange-calendar based.");
        }

        return TimeSpan.FromMinutes(value);
    }

    public override string ToString() => Code ?? string.Empty;

    private static Timeframe CreateIntraday(int minutes) =>
        new(minutes.ToString(CultureInfo.InvariantCulture) + "m", minutes);

    private static bool TryParseHours(string token, out int minutes)
    {
        minutes = 0;
        // Requires at least one character before the H suffix.
        if (token.Length < 2 || token[^1] is not ('H' or 'h'))
        {
            return false;
        }

        // NumberStyles.None accepts only the digits 0-9, rejecting signs,
        // whitespace and separators.
        var digits = token[..^1];
        // Only 1 to 24 hours pass, so 0h and 25h fail.
        if (!int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var hours) || hours is <= 0 or > 24)
        {
            return false;
        }

        minutes = hours * 60;
        return true;
    }

    private static bool TryParseMinutes(string token, out int minutes)
    {
        // A trailing M or m is stripped, otherwise the whole token must be digits. So 15 gives 15m
        // and 90M gives 90m, while 1M never gets here because it was already taken as a month.
        var digits = token.Length > 1 && token[^1] is 'M' or 'm' ? token[..^1] : token;
        if (int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out minutes))
        {
            // Zero and anything over 1440 fail, as does a value too large for int.
            return minutes is > 0 and <= MaxIntradayMinutes;
        }

        return false;
    }
}
