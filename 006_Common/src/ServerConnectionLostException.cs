/*
 * Exception for a lost server connection; it takes a default message, a given one, or a message
 * with a wrapped inner exception.
 */
using System;

namespace Common
{
    /// <summary>
    /// The connection to a unit's server was lost.
    /// </summary>
    public class ServerConnectionLostException : Exception
    {
        public ServerConnectionLostException()
            : base("Connection to the server is lost")
        { }

        public ServerConnectionLostException(string Message)
            : base(Message)
        { }

        public ServerConnectionLostException(string Message, Exception InnerException)
            : base(Message, InnerException)
        { }
    }
}
