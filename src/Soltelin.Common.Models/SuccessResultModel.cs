/*
 * Reports an operation's outcome as a success flag with a list of messages, and SuccessResult<T>
 * adds a typed value. Success keeps its default of false except where a constructor sets it: the
 * bool constructor and SuccessResult's value constructor.
 */
using System;
using System.Collections.Generic;

namespace Soltelin.Common.Models
{
    public class SuccessResultModel
    {
        public bool Success { get; set; }
        public ICollection<string> Messages { get; set; }

        private int ResultCode { get; set; }

        public SuccessResultModel() { }

        /// <summary>
        /// Delegates first to the message constructor, which creates the list and adds msg if it is
        /// not blank, then walks the inner-exception chain outermost first; for msg "failed" and an
        /// exception wrapping one inner exception, Messages becomes ["failed", outer message, inner
        /// message].
        /// </summary>
        public SuccessResultModel(Exception e, string msg = null, int code = 0) : this(msg, code)
        {
            var ex = e;
            while(ex != null)
            {
                Messages.Add(ex.Message);
                ex = ex.InnerException;
            }
        }

        public SuccessResultModel(string msg = null, int code = 0)
        {
            Messages = new List<string>();
            if (!string.IsNullOrWhiteSpace(msg))
                Messages.Add(msg);
            ResultCode = code;
        }

        /// <summary>
        /// A call with no arguments picks the parameterless constructor, so this overload runs only
        /// when a bool or messages are passed; it copies the given messages into a new list.
        /// </summary>
        public SuccessResultModel(bool success = true, params string[] messages)
        {
            this.Success = success;
            this.Messages = new List<string>(messages);
        }
    }

    public class SuccessResult<T> : SuccessResultModel
    {
        public T Value { get; set; }

        public SuccessResult() : base() { }

        public SuccessResult(Exception e, string msg = null, int code = 0) : base(e, msg, code) { }

        public SuccessResult(string msg = null, int code = 0) : base(msg, code) { }

        /// <summary>
        /// The base parameterless constructor runs implicitly, then this one marks success, stores
        /// the value and copies the messages into a new list.
        /// </summary>
        public SuccessResult(T result, params string[] messages)
        {
            this.Success = true;
            this.Value = result;
            this.Messages = new List<string>(messages);
        }
    }
}
