/*
 * Keeps loaded file text in memory, keyed by path, for a fixed number of minutes. Item stamps each
 * entry with an expiry when it is added. Contains and Get treat expired entries as absent, and
 * Flush removes them only when its call count passes the cycle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Soltelin.Common.Generate.Loaders
{
    internal class Item
    {
        public Item(string content, int validityMinutes)
        {
            // With validityMinutes 10, an entry added at time t expires at t+10 minutes in UTC.
            Expires = DateTime.UtcNow.AddMinutes(validityMinutes);
            Content = content;
        }

        public DateTime Expires { get; private set; }

        public string Content { get; private set; }
    }

    public class FileContentCache
    {        
        private IDictionary<TraversablePath, Item> contentCache = new ConcurrentDictionary<TraversablePath, Item>();
        private int flushCount = 0;
        private int flushCycle = 100;
        private int validityMinutes = 10;

        public FileContentCache(int validityMinutes = 10, int flushCycle = 100)
        {
            this.validityMinutes = validityMinutes;
            this.flushCycle = flushCycle;
        }

        public bool Contains(TraversablePath name)
        {
            var now = DateTime.UtcNow;

            // An entry counts only while Expires is strictly after now; at exactly t+10 it is
            // already treated as missing.
            return contentCache.ContainsKey(name) && contentCache[name].Expires > now;
        }

        public string Get(TraversablePath name)
        {
            if (Contains(name) == false)
            {
                // Callers should check Contains first; asking for a missing or expired path
                // throws.
                throw new Exception($"Cache item was not found with name {name}");
            }

            return contentCache[name].Content;
        }

        public FileContentCache Add(TraversablePath name, string content)
        {
            // Overwrites any previous entry and restarts its validity; returning this lets a
            // caller chain Flush.
            contentCache[name] = new Item(content, validityMinutes);

            return this;
        }

        public FileContentCache Flush()
        {
            flushCount += 1;

            // With flushCycle 100 the sweep runs on the 101st call, after which the counter resets
            // to 0.
            if(flushCount > flushCycle)
            {
                var now = DateTime.UtcNow;

                // Expired pairs are copied into a list before removal, so the loop does not
                // enumerate the dictionary it is removing from.
                foreach(var clear in contentCache.Where(r => r.Value.Expires < now).ToList())
                {
                    contentCache.Remove(clear.Key);
                }

                flushCount = 0;
            }

            return this;
        }
    }
}
