using System;

namespace DraleLio.Utils.Networking
{
    /// <summary>
    /// Represents an <see cref="Exception"/> that carries a message
    /// for the user.
    /// </summary>
    public class TelneTecMessageException : Exception
    {
        /// <summary>
        /// Message then falls back to the framework's generic default text.
        /// </summary>
        public TelneTecMessageException() { }

        public TelneTecMessageException(string message)
            : base(message) { }

        /// <summary>
        /// The cause stays reachable through InnerException.
        /// </summary>
        public TelneTecMessageException(string message, Exception inner)
            : base(message, inner) { }
    }
}
