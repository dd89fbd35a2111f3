using System;

namespace RadZen.Common.ClinikoAPI
{
    ///<summary>Thrown when an entity is not found in the API.</summary>
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException() : base()
        {
        }

        public EntityNotFoundException(string msg) : base(msg)
        {
        }

        /// <summary>
        /// Keeps the underlying failure as InnerException so its details and stack survive.
        /// </summary>
        public EntityNotFoundException(string msg, Exception inner) : base(msg, inner)
        {
        }
    }
}
