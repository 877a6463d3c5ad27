using System;
using System.Runtime.InteropServices;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Routing;

/// <summary>
/// Every piece of backing infrastructure—a RabbitMQ exchange, a relational
/// table, a Redis key, an object-storage prefix—is named from two facts only:
/// its business concept and the venue it belongs to.
///
/// The BIST (<see cref="MarketCode.Bist"/>) name of a resource is the bare
/// concept — <c>market.bars</c>, <c>bar_event_outbox</c> — and every other
/// venue takes the concept with its venue segment attached.
///
/// This class owns the one separator rule; each concept keeps its own
/// resource's spelling — exchange dots, table underscores, Redis colons.
/// </summary>
public static class VenueResourceNames
{
    /// <summary>The venue whose resources carry no venue segment.</summary>
    public const MarketCode DefaultVenue = MarketCode.Bist;

    /// <summary>The lowercase code a venue occupies in a resource name.</summary>
    public static string VenueCode(MarketCode venue)
    {
        // Unknown gets its own message here. Any other value without a segment throws inside
        // MarketSegment.
        if (venue == MarketCode.Unknown)
        {
            throw new ArgumentOutOfRangeException(nameof(venue), "Borsası bilinmeyen bir kaynak adlandırılamaz.");
        }

        return RoutingKeys.MarketSegment(venue);
    }

    /// <summary>Resolves a resource's venue segment back to the venue it names.</summary>
    /// <remarks>A segment that names no known venue throws.</remarks>
    public static MarketCode ParseVenue(string venueCode)
    {
        // Matching is ordinal and exact, so "OKXTR" or null finds no venue and throws instead of
        // returning Unknown.
        foreach (var venue in Enum.GetValues<MarketCode>())
        {
            if (venue == MarketCode.Unknown)
            {
                continue;
            }

            if (string.Equals(VenueCode(venue), venueCode, StringComparison.Ordinal))
            {
                return venue;
            }
        }

        throw new InvalidOperationException($"'{venueCode}' bilinen bir borsa kodu değil; kaynak adları türetilemez.");
    }

    /// <summary>
    /// A database table. <paramref name="baseName"/> is snake_case, so the venue
    /// joins with an underscore — <c>bar_event_outbox</c>,
    /// <c>bar_event_outbox_okxtr</c> — and BIST stays unsuffixed.
    /// </summary>
    public static string Table(string baseName, MarketCode venue) =>
        Compose(baseName, venue, static (name, code) => name + "_" + code);

    /// <summary>
    /// A Redis key. <paramref name="baseKey"/> namespaces with colons, so the
    /// venue continues that hierarchy — <c>&lt;key&gt;:venue:okxtr</c>.
    /// </summary>
    public static string RedisKey(string baseKey, MarketCode venue) =>
        Compose(baseKey, venue, static (name, code) => name + ":venue:" + code);

    /// <summary>
    /// A RabbitMQ exchange or queue. <paramref name="baseName"/> is dot-separated,
    /// so the venue keeps that style rather than mixing in another.
    /// </summary>
    public static string Broker(string baseName, MarketCode venue) =>
        Compose(baseName, venue, static (name, code) => name + "." + code);

    /// <summary>
    /// An object-storage key prefix. The venue is the leading folder.
    /// </summary>
    public static string ObjectPrefix(string basePrefix, MarketCode venue) =>
        Compose(basePrefix, venue, static (name, code) => code + "/" + name.TrimStart('/'));

    /// <summary>
    /// A document collection. The venue joins with an underscore.
    /// </summary>
    public static string Collection(string baseName, MarketCode venue) =>
        Compose(baseName, venue, static (name, code) => name + "_" + code);

    /// <summary>
    /// Shared by every resource kind. The BIST name is the bare concept and
    /// every other venue takes the concept with its own venue segment attached.
    /// <paramref name="forOtherVenue"/> is the one place the separator rule
    /// lives.
    /// </summary>
    private static string Compose(string baseName, MarketCode venue, Func<string, string, string> forOtherVenue)
    {
        if (string.IsNullOrWhiteSpace(baseName))
        {
            throw new ArgumentException("Kaynağın temel adı zorunludur.", nameof(baseName));
        }

        // Trimming makes " market.bars " and "market.bars" name the same resource.
        var name = baseName.Trim();
        // This runs for every venue, BIST included, so a venue with no segment throws before any
        // name is returned.
        var code = VenueCode(venue);

        // For BIST the separator function never runs, so ObjectPrefix keeps a leading slash for
        // BIST ("/bars") but drops it for others ("okxtr/bars").
        if (venue == DefaultVenue)
        {
            return name;
        }

        // For example, Broker("market.bars", OkxTr) gives "market.bars.okxtr", and RedisKey("k",
        // BinanceTr) gives "k:venue:binancetr".
        return forOtherVenue(name, code);
    }
}
