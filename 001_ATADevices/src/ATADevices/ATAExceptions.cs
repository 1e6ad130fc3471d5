/*
 * Exception for ATA channel failures, such as a malformed server response; it supports a message
 * and an inner exception.
 */
using System;

namespace ATADevices
{
    public class ATAChannelException : Exception
    {
        public ATAChannelException()
        { }

        public ATAChannelException(string message) : base(message)
        { }

        public ATAChannelException(String message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
