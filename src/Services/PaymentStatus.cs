/*
 * Possible states of a payment, with Pending as the enum's default value.
 */
namespace BatchPrinter.Services;

public enum PaymentStatus
{
    Pending,
    Success,
    Failed,
    Cancelled
}
