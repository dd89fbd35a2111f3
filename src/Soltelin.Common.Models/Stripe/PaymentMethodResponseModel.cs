/*
 * Pairs a Stripe payment method with an error model.
 */
namespace Soltelin.Common.Models.Stripe
{
    public class PaymentMethodResponseModel
    {
        public PaymentMethodModel PaymentMethod { get; set; }
        public StripeErrorModel Error { get; set; }
    }
}
