/*
 * The exception type that the header code throws for an unsupported version, a wrong key, bad
 * sizes or failed parsing, optionally with the exception that caused it.
 */
namespace DraleLio.Utils.Networking
{
    using System;

    public class TelneTecMessageException : Exception
    {
        public TelneTecMessageException()
            : base()
        {
        }

        public TelneTecMessageException(string message)
            : base(message)
        {
        }

        public TelneTecMessageException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
