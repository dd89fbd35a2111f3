/*
 * Sends SMS messages through the Twilio REST API by posting a form with From, To and Body to the
 * account's Messages resource, with the account SID and auth token as credentials. Callers may
 * pass a from number and a spamProtect flag in sendOptions. Spam protection keeps a process-wide
 * record of the last attempt time per destination number, and a repeat attempt within five minutes
 * throws before anything is sent. A failed HTTP status, or any error code or message in the JSON
 * reply, becomes an exception; otherwise true is returned.
 */
namespace Soltelin.Common.Services.TwilioSmallMessageService
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Options;
    using Newtonsoft.Json;
    using Soltelin.Common.Services.OptionModels;

    public class TwilioSmallMessageService : ISmallMessageService
    {
        public TwilioAccountOptions options;
        public TwilioSmallMessageService(IOptions<TwilioAccountOptions> options)
        {
            this.options = options.Value;
        }

        public async Task<bool> Send(string to, string body, IDictionary<string, object> sendOptions = null)
        {
            // When present, spamProtect must be a bool; without it, or without sendOptions, no
            // check runs.
            if (sendOptions != null && sendOptions.ContainsKey("spamProtect") ? (bool)sendOptions["spamProtect"] : false)
            {
                SpamProtect(to, body);
            }

            string uri = $"https://api.twilio.com/2010-04-01/Accounts/{options.GetAccountSID()}/Messages.json";
            // A 'from' entry in sendOptions overrides the configured default sender.
            var dict = new Dictionary<string, string>
            {
                { "From", sendOptions != null && sendOptions.ContainsKey("from") ? (string)sendOptions["from"] : options.GetDefaultFrom() },
                { "To", to },
                { "Body", body }

            };
            NetworkCredential credentials = new NetworkCredential(options.GetAccountSID(), options.GetAuthToken());
            // A new handler and client are created and disposed for each call.
            HttpClientHandler handler = new HttpClientHandler {Credentials = credentials};
            using (var client = new HttpClient(handler))
            {
                var req = new FormUrlEncodedContent(dict);
                HttpResponseMessage response = await client.PostAsync(uri, req);
                using (response)
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception("SMS Failed: " + (int)response.StatusCode + " " + response.ReasonPhrase);
                    }

                    MessageResult result = JsonConvert.DeserializeObject<MessageResult>(await response.Content.ReadAsStringAsync());

                    // A successful status can still carry error fields in the reply, so both are
                    // checked.
                    if (!string.IsNullOrWhiteSpace(result.error_code) || !string.IsNullOrWhiteSpace(result.error_message))
                    {
                        throw new Exception("SMS Failed: " + result.error_code + " " + result.error_message);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Static, so the record is shared by all instances in the process and gains one entry per
        /// distinct number; the lock makes each check-then-update step run as one.
        /// </summary>
        private static IDictionary<string, DateTime> SpamList = new ConcurrentDictionary<string, DateTime>();
        private static object lockObject = new object();

        public static void SpamProtect(string to, string body)
        {
            lock (lockObject)
            {
                if (SpamList.ContainsKey(to))
                {
                    // Each blocked attempt also refreshes the time, so repeated retries stay
                    // blocked: with attempts at 0, 4 and 8 minutes, the second and third throw,
                    // since each falls within five minutes of the one before. Times are local
                    // clock times.
                    if ((DateTime.Now - SpamList[to]).TotalMinutes < 5)
                    {
                        SpamList[to] = DateTime.Now;
                        throw new Exception($"A client is using a form on your website to send SMS spam to a customer. The number being sent to was {to} and the message was {body}.");
                    }
                    else
                    {
                        SpamList[to] = DateTime.Now;
                    }
                }
                else
                {
                    SpamList[to] = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Receives the fields read from Twilio's JSON reply; the property names match its
        /// snake_case keys.
        /// </summary>
        public class MessageResult
        {
            public string from { get; set; }
            public string to { get; set; }
            public string body { get; set; }

            public int num_segments { get; set; }
            public int num_media { get; set; }
            public string status { get; set; }
            public string direction { get; set; }
            public string error_code { get; set; }

            public string error_message { get; set; }
        }
    }
}
