/*
 * Pairs a Stripe payment intent with an error model from confirming a card payment.
 */
namespace Soltelin.Common.Models.Stripe
{
    public class StripeConfirmCardPaymentResultModel
    {
        public PaymentIntentModel PaymentIntent { get; set; }
        public StripeErrorModel Error { get; set; }
    }
}
