/*
 * Holds CORS settings in which environment variables, when set, take precedence over the
 * configured properties. Each getter reads its variable at call time, so changes to the process
 * environment show up on the next call.
 */
using System;
using System.Collections.Generic;

namespace Soltelin.Common.Models.OptionModels
{
    public class CorsOptions
    {
        public ICollection<string> WithOrigins { get; set; } = null;

        public ICollection<string> GetWithOrigins()
        {
            // The variable's value is split on ';' or ',' with empty pieces dropped, so
            // "a.com;b.com," gives two entries; pieces are not trimmed, so "a, b" yields "a" and "
            // b".
            return Environment.GetEnvironmentVariable("CORS_ORIGINS")?.Split(new[] { ';', ',' },
                StringSplitOptions.RemoveEmptyEntries) ?? WithOrigins;
        }

        public ICollection<string> WithMethods { get; set; } = null;

        public ICollection<string> GetWithMethods()
        {
            return Environment.GetEnvironmentVariable("CORS_METHODS")?.Split(new[] { ';', ',' },
                StringSplitOptions.RemoveEmptyEntries) ?? WithMethods;
        }

        public bool AllowAnyHeader { get; set; } = true;

        public bool GetAllowAnyHeader()
        {
            // When the variable is set, only a case-insensitive "true" gives true, and any other
            // value such as "1" or an empty string gives false; when it is unset, the property is
            // used, and it defaults to true.
            return Environment.GetEnvironmentVariable("CORS_ALLOW_ANY_HEADER") == null ? AllowAnyHeader : Environment.GetEnvironmentVariable("CORS_ALLOW_ANY_HEADER").ToUpperInvariant() == "TRUE";
        }
    }
}
