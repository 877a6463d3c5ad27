/*
 * Records an order's origin: which channel submitted it, what kind of IP address was captured, and
 * what event its origination timestamp marks.
 */
namespace PelviTra.Contracts.Orders;

public enum OrderSourceChannel
{
    Unknown = 0,
    Web = 1,
    Mobile = 2,
    DeveloperApi = 3,
    Mcp = 4,
    ChromeExtension = 5,
    Console = 6,
    /// <summary>
    /// Numbers jump from 6 to 10, 12 and 20, so values are explicit and not contiguous.
    /// </summary>
    Robot = 10,
    Oco = 12,
    System = 20,
}

public enum OrderOriginIpKind
{
    Unknown = 0,
    Client = 1,
    McpTransport = 2,
    WebhookSender = 3,
    Service = 4,
}

public enum OrderOriginatedAtKind
{
    Unknown = 0,
    ClientAction = 1,
    GatewayReceived = 2,
    McpInvocationReceived = 3,
    WebhookReceived = 4,
    BotDecision = 5,
    OcoTriggered = 6,
}
