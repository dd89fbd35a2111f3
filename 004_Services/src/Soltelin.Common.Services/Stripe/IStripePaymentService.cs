/*
 * Declares a service contract with two asynchronous operations that take a ChargeModel and return
 * strings, plus a synchronous key getter.
 */
namespace Soltelin.Common.Services.Stripe
{
    using System.Threading.Tasks;
    using Soltelin.Common.Models.Stripe;

    public interface IStripePaymentService
    {
        Task<string> ProcessCharge(ChargeModel chargeModel);

        Task<string> CreatePaymentIntent(ChargeModel chargeModel);

        string GetPublishableKey();
    }
}
