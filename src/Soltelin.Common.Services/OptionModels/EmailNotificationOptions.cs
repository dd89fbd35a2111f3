/*
 * Holds SMTP settings, each read through a getter that prefers its SMTP_ environment variable over
 * the configured property.
 */
using System;

namespace Soltelin.Common.Services.OptionModels
{
    public class EmailNotificationOptions
    {
        public string Server { get; set; }
        public bool SSL { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
        public string FromAddress { get; set; }
        public string FromName { get; set; }

        public string GetServer() => Environment.GetEnvironmentVariable("SMTP_SERVER") ?? Server;
        /// <summary>
        /// SSL and port parse their variable and fall back to the property when it is missing or
        /// unparsable, so SMTP_PORT set to "abc" yields Port; the string getters instead return any
        /// set value as it stands.
        /// </summary>
        public bool GetSSL() { return bool.TryParse(Environment.GetEnvironmentVariable("SMTP_SSL"), out bool s) ? s : SSL; }
        public string GetUsername() => Environment.GetEnvironmentVariable("SMTP_USERNAME") ?? Username;
        public string GetPassword() => Environment.GetEnvironmentVariable("SMTP_PASSWORD") ?? Password;
        public int GetPort() { return int.TryParse(Environment.GetEnvironmentVariable("SMTP_PORT"), out int p) ? p : Port; }
        public string GetFromAddress() => Environment.GetEnvironmentVariable("SMTP_FROM_ADDRESS") ?? FromAddress;
        public string GetFromName() => Environment.GetEnvironmentVariable("SMTP_FROM_NAME") ?? FromName;
    }
}
