/*
 * Exit codes: 2 for a wrong argument count, 1 for a CommunicationException, 0 when every request
 * is answered.
 */
using System;
using Communication;

namespace CommunicationExample
{
    /// <summary>
    /// Connects to a DriveMate Ethernet unit, asks its version, pings it and disconnects.
    /// Usage: CommunicationExample UNIT-IP
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: CommunicationExample UNIT-IP");
                return 2;
            }

            var router = new CommandPacketRouter(args[0]);
            try
            {
                router.ConnectToServer();
                CommandPacket answer = router.Send(new CommandPacket(Commands.GET_SERVER_VERSION));
                // The version is the first parameter of the answer packet.
                Console.WriteLine("Server version: " + answer.Parameters[0]);
                Console.WriteLine("Ping 42 answered: " + router.Ping(42));
                Console.WriteLine("Unit sees this client as: " + router.GetConnectedUserIP());
            }
            catch (CommunicationException e)
            {
                Console.Error.WriteLine("Unit error: " + e.Message);
                return 1;
            }
            finally
            {
                // Stop is called only when the connection came up, whether the requests succeeded
                // or threw.
                if (router.IsConnected)
                    router.Stop();
            }
            return 0;
        }
    }
}
