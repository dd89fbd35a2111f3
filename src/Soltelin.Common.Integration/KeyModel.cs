/*
 * Builds the token-request credential: an HMAC-SHA256 of the key under the secret plus a fresh
 * GUID, stored in Base64.
 */
namespace Soltelin.Common.Integration;

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

public class KeyModel {
    public KeyModel(string key, string secret) {
        var hmac = new HMACSHA256();
        // Rnd's initializer has already run here, so each instance salts with its own new GUID.
        var tempkey = secret + Rnd;
        hmac.Key = Encoding.UTF8.GetBytes(tempkey);
        var hashbytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(key));
        this.Key = Convert.ToBase64String(hashbytes);
    }

    public string Key { get; set; }
    public string Rnd { get; set; } = Guid.NewGuid().ToString();
    public IDictionary<string, object> Options { get; set; } = new Dictionary<string, object>();
}
