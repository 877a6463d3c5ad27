/*
 * A volume is valid only when it is non-negative, its kind is defined, and it is zero for
 * Unavailable.
 */
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.MarketData;

public static class VolumeSemantics
{
    public static bool IsValid(decimal value, VolumeKind kind) =>
        value >= 0m
            && Enum.IsDefined(kind)
            && (kind != VolumeKind.Unavailable || value == 0m);
}
