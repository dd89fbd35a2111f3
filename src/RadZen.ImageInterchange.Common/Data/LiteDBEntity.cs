/*
 * Base class giving entities a LiteDB ObjectId Id, excluded from Entity Framework mapping.
 */
using System.ComponentModel.DataAnnotations.Schema;
using LiteDB;

namespace RadZen.ImageInterchange.Common.Data
{
    public abstract class LiteDBEntity
    {
        [NotMapped]
        public ObjectId Id { get; set; }
    }
}
