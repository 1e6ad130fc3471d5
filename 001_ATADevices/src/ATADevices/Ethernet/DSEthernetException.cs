/*
 * Exception type for failures in the Ethernet device layer; its constructors only forward to
 * Exception.
 */
using System;

namespace ATADevices.Ethernet
{
    public class DSEthernetException : Exception
    {
        public DSEthernetException()
        {
        }
        public DSEthernetException(string message)
            : base(message)
        {
        }
        public DSEthernetException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
