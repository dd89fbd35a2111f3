/*
 * Exception for the content library that carries either one message or a list of messages; the
 * list form joins them with newlines into the base message and keeps the originals in Messages.
 */
namespace Soltelin.Common.Services.ContentLibrary
{
    using System;
    using System.Collections.Generic;

    public class ContentLibraryException : Exception
    {
        public IEnumerable<string> Messages { get; private set; }

        public ContentLibraryException()
        {
        }

        public ContentLibraryException(string msg)
            : base(msg)
        {
        }

        public ContentLibraryException(IEnumerable<string> msgs)
            : base(msgs != null ? string.Join("\n", msgs) : null)
        {
            this.Messages = msgs;
        }

        public ContentLibraryException(string msg, Exception inner)
            : base(msg, inner)
        {
        }
    }
}
