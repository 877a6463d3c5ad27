/*
 * Carries Set56 reject codes and the request that picks one of them to reject an order.
 */
using System.ComponentModel.DataAnnotations;

namespace PelviTra.Contracts.Orders;

public sealed record Set56RejectCodeDto
{
    public string Code { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string? Category { get; init; }
}

public sealed record RejectSet56OrderRequest
{
    /// <summary>
    /// The empty default fails validation, so a code of at least two characters must be sent.
    /// </summary>
    [Required]
    [MinLength(2)]
    public string RejectCode { get; init; } = string.Empty;
}
