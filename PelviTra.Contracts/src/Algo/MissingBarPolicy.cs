/*
 * Decides whether a symbol with missing bars fails outright or has those bars skipped.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelviTra.Contracts.Algo;

public enum MissingBarPolicy
{
    FailSymbol = 1,
    SkipMissingBars = 2
}
