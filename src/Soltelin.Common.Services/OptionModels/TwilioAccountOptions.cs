/*
 * Holds the Twilio account SID, auth token and default sender; each getter prefers its TWILIO_
 * environment variable when set, otherwise returning the configured property.
 */
using System;

namespace Soltelin.Common.Services.OptionModels
{
    public class TwilioAccountOptions
    {
        public string AccountSID { get; set; }
        public string AuthToken { get; set; }
        public string DefaultFrom { get; set; }

        public string GetAccountSID() => Environment.GetEnvironmentVariable("TWILIO_ACCOUNTSID") ?? AccountSID;
        public string GetAuthToken() => Environment.GetEnvironmentVariable("TWILIO_AUTH_TOKEN") ?? AuthToken;
        public string GetDefaultFrom() => Environment.GetEnvironmentVariable("TWILIO_DEFAULT_FROM") ?? DefaultFrom;
    }
}
