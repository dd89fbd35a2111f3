/*
 * Payment data shapes: a charge request, a payment method with its type, a payment intent with its
 * status, and an error with code, message and type.
 */
namespace Soltelin.Common.Models.Stripe
{
    public class ChargeModel
    {
        /// <summary>
        /// Nullable, so a charge with no amount set can be told apart from a zero amount.
        /// </summary>
        public decimal? Amount { get; set; }
        public string ReceiptEmail { get; set; }
        public string Currency { get; set; }
        public string Description { get; set; }
        public string TokenId { get; set; }
    }

    public class PaymentMethodModel
    {
        public string Id { get; set; }
        public string Type { get; set; }
    }

    public class PaymentIntentModel
    {
        public string Id { get; set; }
        public string Status { get; set; }
    }

    public class StripeErrorModel
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string Type { get; set; }
    }
}
