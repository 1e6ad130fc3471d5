/*
 * Driver failure exception; the two-argument form appends " Error code: " and the number to the
 * message.
 */
using System;

namespace ATADevices
{
    public class IDEDriverException : Exception
    {
        public IDEDriverException(string message) : base(message) {}
        public IDEDriverException(string message, int code)
            : base(message + " Error code: " + code.ToString())
        {
        }
    }
}
