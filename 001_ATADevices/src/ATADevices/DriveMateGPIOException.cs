/*
 * Thrown by the DriveMate constructor when the default GPIO does not answer its ping.
 */
using System;
using OSServices;
using ATADevices.Ethernet;
using OSServices.SetupAPI;
using Communication;
using Logger;

namespace ATADevices
{
	public class DriveMateGPIOException : Exception
    {
        public DriveMateGPIOException(string Message): base(Message) {}
    }
}
