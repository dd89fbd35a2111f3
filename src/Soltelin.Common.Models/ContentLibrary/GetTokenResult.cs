/*
 * Returns a token string together with its DateTime expiry.
 */
using System;

namespace Soltelin.Common.Models.ContentLibrary
{
    public class GetTokenResult
    {
        public string Token { get; set; }
        public DateTime Expires { get; set; }
    }
}
