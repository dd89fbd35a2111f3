/*
 * Describes a database by name and factory string, with a dictionary of untyped settings and a
 * passphrase string.
 */
using System.Collections.Generic;

namespace Soltelin.Common.Models.Data
{
    public class DatabaseModel
    {
        public DatabaseModel() { }

        public string Name { get; set; }
        public string Factory { get; set; }
        public Dictionary<string, object> Settings { get; set; }
        public string Passphrase { get; set; }
    }
}
