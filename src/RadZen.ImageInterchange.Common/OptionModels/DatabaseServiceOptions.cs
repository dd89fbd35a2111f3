/*
 * Database options; DatabaseStoragePath is marked Obsolete, so using it raises a compiler warning.
 */
using System;

namespace RadZen.ImageInterchange.Common.OptionModels
{
    public class DatabaseServiceOptions
    {
        [Obsolete]
        public string DatabaseStoragePath { get; set; }

        public string ConnectionString { get; set; }
    }
}
