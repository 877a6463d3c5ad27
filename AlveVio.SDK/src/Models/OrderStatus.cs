/*
 * States an order can report, including partial fills and errors.
 */
namespace AlveVio.SDK.Models;

public enum OrderStatus
{
    Pending,
    Filled,
    PartiallyFilled,
    Cancelled,
    Rejected,
    Error
}
