/*
 * Declares reading the publishable key and two charge paths from a ChargeModel; ProcessCharge is
 * marked obsolete, leaving CreatePaymentIntent.
 */
using Soltelin.Common.Models.Stripe;
using System;
using System.Threading.Tasks;

namespace Soltelin.Common.Services
{
    public interface IStripePaymentService
    {
        string GetPublishableKey();

        [Obsolete]
        Task<string> ProcessCharge(ChargeModel chargeModel);

        Task<string> CreatePaymentIntent(ChargeModel chargeModel);
    }
}
