// Stand-in for nopCommerce: the payment status; written from the plugin's calls.
namespace Nop.Core.Domain.Payments;

public enum PaymentStatus
{
    Pending = 10,
    Paid = 30,
    Refunded = 40,
    Voided = 50
}
