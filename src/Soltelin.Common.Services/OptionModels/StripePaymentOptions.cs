/*
 * Holds Stripe keys, default description, currency and amount, and audit log settings; the log
 * defaults to 10 megabytes per file and 390 files.
 */
namespace Soltelin.Common.Services.OptionModels
{
    public class StripePaymentOptions
    {
        public string DefaultDescription { get; set; } = "Service Charge";
        public string DefaultCurrency { get; set; } = "aud";
        public string PublishableToken { get; set; }
        public string PrivateToken { get; set; }
        public decimal DefaultAmount { get; set; }
        public string AuditLogPath { get; set; }
        public long AuditLogMaxFileSizeMegabytes { get; set; } = 10;
        public int AuditLogMaxFileCount { get; set; } = 390;
    }
}
