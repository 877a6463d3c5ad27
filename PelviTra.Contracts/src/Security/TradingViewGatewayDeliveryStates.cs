/*
 * Lowercase string states for a TradingView gateway delivery: completed, skipped, permanently
 * rejected, or still processing.
 */
using System.Buffers;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Security;

public static class TradingViewGatewayDeliveryStates
{
    public const string Completed = "completed";
    public const string Skipped = "skipped";
    public const string PermanentReject = "permanent_reject";
    public const string Processing = "processing";
}
