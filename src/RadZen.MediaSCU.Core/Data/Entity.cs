/*
 * Base class giving every stored record an ObjectId key, Id.
 */
using LiteDB;

namespace RadZen.MediaSCU.Data;

public abstract class Entity
{
    public ObjectId Id { get; set; }
}
