/*
 * Takes card payments through the Stripe API and keeps an audit log of requests and errors in a
 * rolling file. The constructor sets the process-wide Stripe API key from the private token and
 * builds a Serilog file logger separate from the application's logging. ProcessCharge creates a
 * charge directly from a card token. CreatePaymentIntent creates a payment intent and returns its
 * client secret for the browser to complete. Both fill a missing amount and currency from
 * configured defaults, convert the decimal amount to the smallest currency unit, and log Stripe
 * errors before turning them into StripeServiceException.
 */
namespace Soltelin.Common.Services.Stripe
{
    using System;
    using System.IO;
    using System.Net;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.Extensions.Options;
    using Soltelin.Common.Models.Stripe;
    using Soltelin.Common.Services.OptionModels;
    using Serilog;
    using global::Stripe;

    // https://stripe.com/docs/api
    // https://stripe.com/docs/api/authentication
    // https://github.com/stripe/stripe-dotnet

    public class StripePaymentService : IStripePaymentService
    {
        private readonly StripePaymentOptions options;
        private readonly ILogger logger;
        private readonly PaymentIntentService paymentIntentService;

        public StripePaymentService(
            IHostingEnvironment env,
            IOptions<StripePaymentOptions> options)
        {
            this.options = options.Value;
            // StripeConfiguration.ApiKey is static, so each instance sets the key for every Stripe
            // call in the process, and the last instance constructed wins.
            global::Stripe.StripeConfiguration.ApiKey = this.options.PrivateToken;

            string logPath = options.Value.AuditLogPath;
            if (string.IsNullOrEmpty(logPath))
            {
                // The default path sits under the content root; daily rolling inserts the date
                // after "stripe-" in each file name.
                logPath = Path.Combine(
                    env.ContentRootPath,
                    "logs",
                    "stripe-.txt");
            }

            // Writes Information and above to a file that rolls daily, and also when it reaches
            // the configured size in megabytes (10 becomes 10,485,760 bytes), keeping at most 31
            // files.
            this.logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(
                    path: logPath,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: this.options.AuditLogMaxFileSizeMegabytes * 1024L * 1024L,
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 31)
                .CreateLogger();

            // One PaymentIntentService is kept for the instance and used with the static API key
            // set above.
            paymentIntentService = new PaymentIntentService();
        }

        public string GetPublishableKey()
        {
            return this.options.PublishableToken;
        }

        // https://stripe.com/docs/client
        // https://stripe.com/docs/charges/guide#charge-config
        [Obsolete("Use Stripe PaymentIntents API instead, specifically CreatePaymentIntent()")]
        public async Task<string> ProcessCharge(ChargeModel chargeModel)
        {
            try
            {
                // A null amount falls back to the configured default.
                decimal amount = chargeModel.Amount ?? this.options.DefaultAmount;

                // The amount is multiplied by 100 and truncated, not rounded: 12.345 becomes 1234
                // and 12.999 becomes 1299. Currency and description fall back to configured
                // defaults.
                var chargeOptions = new ChargeCreateOptions
                {
                    Amount = (long)((int)(amount * 100)), // Stripe uses pennies
                    ReceiptEmail = chargeModel.ReceiptEmail,
                    Currency = chargeModel.Currency ?? this.options.DefaultCurrency,
                    Description = chargeModel.Description ?? this.options.DefaultDescription,
                    Source = chargeModel.TokenId
                };

                // The request is logged before Stripe is called, so the audit file records
                // attempts even when the call fails.
                this.logger.Information(
                    "REQUEST: Token {token}: {@ChargeCreateOptions}",
                    chargeModel.TokenId,
                    chargeOptions);

                var svc = new ChargeService();
                Charge charge = await svc.CreateAsync(chargeOptions);

                // Only selected fields of the returned charge are logged.
                this.logger.Information(
                    "SUCCESS: Token {token}: {@StripeCharge}",
                    chargeModel.TokenId,
                    new
                    {
                        charge.Id,
                        charge.Amount,
                        charge.Currency,
                        charge.Created,
                        charge.Captured,
                        SourceId = charge.Source.Id,
                        charge.ReceiptEmail,
                        charge.ReceiptNumber,
                        charge.StripeResponse.RequestId,
                        charge.StripeResponse.Date
                    });

                return charge.Id;
            }
            catch (StripeException e)
            {
                this.logger.Error(
                    "ERROR: {@Error}",
                    new
                    {
                        e.HttpStatusCode,
                        e.StripeError,
                        e.Message,
                        e.Data
                    });

                // The message joins Stripe's error type and description; Error falls back to the
                // exception message when Stripe gives no type.
                throw new StripeServiceException(e.StripeError.Error + ": " + e.StripeError.ErrorDescription)
                {
                    ErrorCode = e.HttpStatusCode,
                    Error = e.StripeError.Error ?? e.Message,
                    ErrorDescription = e.StripeError.ErrorDescription,
                    ChargeId = e.StripeError.Charge,
                    Code = e.StripeError.Code
                };
            }
        }

        // https://stripe.com/docs/payments/payment-intents
        // https://stripe.com/docs/api/payment_intents/create
        // https://stripe.com/docs/stripe-js/elements/payment-intent-examples
        // https://github.com/stripe/stripe-js-elements-payment-intent-example
        public async Task<string> CreatePaymentIntent(ChargeModel chargeModel)
        {
            try
            {
                // Here the amount is rounded, not truncated; decimal Math.Round rounds halves to
                // even, so 10.125 gives 1012.5 and then 1012, and 10.999 gives 1100. No default
                // description is applied.
                var paymentIntent = await paymentIntentService.CreateAsync(new PaymentIntentCreateOptions
                {
                    Amount = (long)Math.Round((chargeModel.Amount ?? this.options.DefaultAmount) * 100), // Stripe uses pennies
                    Currency = chargeModel.Currency ?? this.options.DefaultCurrency,
                    Description = chargeModel.Description,
                    ReceiptEmail = chargeModel.ReceiptEmail,
                });

                // The client secret, not the intent ID, is returned so the client side can confirm
                // the payment.
                return paymentIntent.ClientSecret;
            }
            catch (StripeException e)
            {
                this.logger.Error(
                    "ERROR: {@Error}",
                    new
                    {
                        e.HttpStatusCode,
                        e.StripeError,
                        e.Message,
                        e.Data
                    });

                throw new StripeServiceException(e.StripeError.Error + ": " + e.StripeError.ErrorDescription)
                {
                    ErrorCode = e.HttpStatusCode,
                    Error = e.StripeError.Error ?? e.Message,
                    ErrorDescription = e.StripeError.ErrorDescription,
                    ChargeId = e.StripeError.Charge,
                    Code = e.StripeError.Code
                };
            }
        }

        /// <summary>
        /// Carries Stripe's error details to callers; the setters are internal, so only code in
        /// this assembly fills them.
        /// </summary>
        public class StripeServiceException : Exception
        {
            public StripeServiceException(string msg) : base(msg)
            {
            }

            /// <summary>
            /// Status of the error.
            /// </summary>
            public HttpStatusCode ErrorCode { get; internal set; }

            /// <summary>
            /// Error type. This property should be used to identify the error in a programmatic way. See https://stripe.com/docs/api/errors#errors-type
            /// </summary>
            public string Error { get; internal set; }

            /// <summary>
            /// A human readable message providing more details about the error (in English).
            /// </summary>
            public string ErrorDescription { get; internal set; }

            /// <summary>
            /// The charge that returned the error.
            /// </summary>
            public string ChargeId { get; internal set; }

            /// <summary>
            /// The code for the error.
            /// </summary>
            public string Code { get; internal set; }
        }
    }
}
