using System;
using System.Collections.Generic;
namespace PelviTra.Contracts.Events;

/// <summary>
/// Notification dispatch event for a triggered alert.
/// Contains resolved recipient, channel and content.
/// </summary>
public sealed record AlertTriggeredNotificationEvent
{
    /// <summary>Schema version for forward compatibility (current: 1).</summary>
    public int Version { get; init; } = 1;

    /// <summary>Tenant ID (customer).</summary>
    public int CustomerId { get; init; }

    /// <summary>User the notification targets.</summary>
    public int UserId { get; init; }

    /// <summary>Associated price alert ID.</summary>
    public int AlertId { get; init; }

    /// <summary>Alert trigger ID.</summary>
    public int AlertTriggerId { get; init; }

    /// <summary>Notification channel numeric value.</summary>
    public int Channel { get; init; }

    /// <summary>Resolved recipient address.</summary>
    public string To { get; init; } = string.Empty;

    /// <summary>Pre-rendered subject line.</summary>
    public string Subject { get; init; } = string.Empty;

    /// <summary>Pre-rendered message body.</summary>
    public string Body { get; init; } = string.Empty;

    /// <summary>Template code used for rendering.</summary>
    public string TemplateCode { get; init; } = string.Empty;

    /// <summary>Locale used for rendering.</summary>
    public string Locale { get; init; } = "tr";

    /// <summary>Idempotency key.</summary>
    public string IdempotencyKey { get; init; } = string.Empty;

    /// <summary>Priority.</summary>
    public int Priority { get; init; } = 5;

    /// <summary>Maximum send retries.</summary>
    public int MaxRetries { get; init; } = 3;

    /// <summary>Optional metadata.</summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; } = new Dictionary<string, string>();

    /// <summary>UTC timestamp of the trigger.</summary>
    public DateTime TriggeredAt { get; init; } = DateTime.UtcNow;
}
