using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;

namespace Communication.Services
{
    /// <summary>
    /// Class provides methods for calling server scripts
    /// </summary>
    public static class ServerScriptCaller
    {
        #region Constants

        /// <summary>
        /// Time interval, that waits after firmware updating
        /// </summary>
        private const int UPDATE_FIRMWARE_DELAY = 3000;

        /// <summary>
        /// Time interval, that waits until server will be loaded after firmware updating
        /// </summary>
        private const int UPDATE_FIRMWARE_TIMEOUT = 30000;

        /// <summary>
        /// Time interval, that waits between reconnections to a new IP address
        /// </summary>
        private const int UPDATE_WELLALIN_IP_DELAY = 100;

        /// <summary>
        /// Time interval, that waits until server will be loaded after updating WellaLin IP address
        /// </summary>
        private const int UPDATE_WELLALIN_IP_TIMEOUT = 15000;

        /// <summary>
        /// Name of SCRIPT_UPDATE_WELLALIN_IP quick command
        /// </summary>
        private const string SCRIPT_UPDATE_WELLALIN_IP = "SCRIPT_UPDATE_WELLALIN_IP";

        /// <summary>
        /// Name of SCRIPT_UPDATE_FIRMWARE quick command
        /// </summary>
        private const string SCRIPT_UPDATE_FIRMWARE = "SCRIPT_UPDATE_FIRMWARE";

        /// <summary>
        /// Name of SCRIPT_UPDATE_FIRMWARE_START quick command
        /// </summary>
        private const string SCRIPT_UPDATE_FIRMWARE_START = "SCRIPT_UPDATE_FIRMWARE_START";

        /// <summary>
        /// Name of SCRIPT_UPDATE_FIRMWARE_FINISH quick command
        /// </summary>
        private const string SCRIPT_UPDATE_FIRMWARE_FINISH = "SCRIPT_UPDATE_FIRMWARE_FINISH";

        #endregion Constants

        #region Fields

        /// <summary>
        /// Quick commands serializer
        /// </summary>
        private static QuickCommandSerializer __Serializer;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Constructor for static fields
        /// </summary>
        static ServerScriptCaller()
        {
            // A single serializer instance is shared by every call of this class.
            __Serializer = new QuickCommandSerializer();
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Sends a single address under the same command name as UpdateWellaLinIP, but without the
        /// count prefix, and does not wait for an answer.
        /// </summary>
        public static void UpdateOldWellaLinIP(CommandPacketRouter router, string ipAddress)
        {
            if (router == null)
            {
                throw new ArgumentNullException("router");
            }

            if (String.IsNullOrEmpty(ipAddress))
            {
                throw new ArgumentException(null, "ipAddress");
            }

            CommandPacket command = new CommandPacket(SCRIPT_UPDATE_WELLALIN_IP, new object[] { ipAddress });
            byte[] sendCommandBytes = __Serializer.TransformToBytes(command);

            router.SendQuickCommandWithoutAnswer(sendCommandBytes);
        }

        /// <summary>
        /// Updates IP address of WellaLin in a safe manner
        /// </summary>
        /// <param name="router">Instance of command packet router</param>
        /// <param name="ipAddresses">IP addresses for update</param>
        public static void UpdateWellaLinIP(CommandPacketRouter router, List<String> ipAddresses)
        {
            if (router == null)
            {
                throw new ArgumentNullException("router");
            }

            if (ipAddresses == null || ipAddresses.Count < 1)
            {
                throw new ArgumentException(null, "ipAddresses");
            }

            List<object> parameters = new List<object>();
            // The parameter list is the count followed by the addresses, e.g. two addresses give
            // [2, first, second].
            parameters.Add(ipAddresses.Count);
            parameters.AddRange(ipAddresses);

            CommandPacket command = new CommandPacket(SCRIPT_UPDATE_WELLALIN_IP, parameters.ToArray());
            byte[] sendCommandBytes = __Serializer.TransformToBytes(command);

            router.SendQuickCommandWithoutAnswer(sendCommandBytes);
        }

        /// <summary>
        /// Reconnects the router to a new IP address
        /// </summary>
        /// <param name="router">Instance of command packet router</param>
        /// <param name="ipAddress">New IP address</param>
        public static void ReconnectToNewIP(CommandPacketRouter router, string ipAddress)
        {
            // The router is stopped first so that the next ConnectToServer call uses the new
            // CurrentIP.
            if (router.IsConnected)
            {
                router.Stop();
            }

            router.CurrentIP = ipAddress.Split(new char[] { '/' })[0];

            DateTime updateStart = DateTime.Now;
            // The timeout is measured by wall clock, so slow connect attempts count against the
            // 15000 ms too; with the 100 ms pause that allows at most about 150 attempts.
            while (!router.IsConnected && DateTime.Now.Subtract(updateStart).TotalMilliseconds < UPDATE_WELLALIN_IP_TIMEOUT)
            {
                // waiting a bit before reconnection
                Thread.Sleep(UPDATE_WELLALIN_IP_DELAY);

                try
                {
                    router.ConnectToServer();
                }
                catch (CommunicationException)
                {
                    // do nothing
                }
            }
        }

        /// <summary>
        /// Update firmware with old method
        /// </summary>
        /// <param name="router">Instance of command packet router</param>
        /// <param name="zipFileName">Path to .zip file with firmware files</param>
        public static void UpdateFirmwareWithOldMethod(CommandPacketRouter router, string zipFileName)
        {
            if (router == null)
            {
                throw new ArgumentNullException("router");
            }

            if (String.IsNullOrEmpty(zipFileName))
            {
                throw new ArgumentException(null, "zipFileName");
            }

            if (!File.Exists(zipFileName))
            {
                throw new ArgumentException("File '" + zipFileName + "' doesn't exist");
            }

            // The whole file is read into memory and sent as one parameter.
            byte[] zipData = File.ReadAllBytes(zipFileName);
            CommandPacket command = new CommandPacket(SCRIPT_UPDATE_FIRMWARE, new object[] { zipData });
            byte[] sendCommandBytes = __Serializer.TransformToBytes(command);

            router.SendQuickCommandWithoutAnswer(sendCommandBytes);
        }

        /// <summary>
        /// Starts firmware update and returns true if everything ok and false if BUsy
        /// </summary>
        /// <param name="router">Instance of command packet router</param>
        /// <param name="zipFileName">Path to .zip file with firmware files</param>
        /// <returns>True if the update has started</returns>
        public static bool UpdateFirmwareStart(CommandPacketRouter router, string zipFileName)
        {
            if (router == null)
            {
                throw new ArgumentNullException("router");
            }

            if (String.IsNullOrEmpty(zipFileName))
            {
                throw new ArgumentException(null, "zipFileName");
            }

            if (!File.Exists(zipFileName))
            {
                throw new ArgumentException("File '" + zipFileName + "' doesn't exist");
            }

            byte[] zipData = File.ReadAllBytes(zipFileName);
            CommandPacket command = new CommandPacket(SCRIPT_UPDATE_FIRMWARE_START, new object[] { zipData });
            byte[] sendCommandBytes = __Serializer.TransformToBytes(command);
            // The whole zip is sent in one packet, and the router is given 10000 as the wait for
            // the answer.
            byte[] answerBytes = router.SendQuickCommand(sendCommandBytes, 10000);

            CommandPacket answer = __Serializer.ToCommonAnswer(answerBytes);
            // A false value means the server did not start the update, for example because it is
            // busy; if the first parameter is not a bool, the cast throws InvalidCastException.
            bool isExecuted = (bool)answer.Parameters[0];

            return isExecuted;
        }

        /// <summary>
        /// Finishes firmware update and waits until the server is available again
        /// </summary>
        /// <param name="router">Instance of command packet router</param>
        public static void UpdateFirmwareFinish(CommandPacketRouter router)
        {
            if (router == null)
            {
                throw new ArgumentNullException("router");
            }

            CommandPacket command = new CommandPacket(SCRIPT_UPDATE_FIRMWARE_FINISH, new object[0]);
            byte[] sendCommandBytes = __Serializer.TransformToBytes(command);

            router.SendQuickCommandWithoutAnswer(sendCommandBytes);
            // The router is stopped right after the finish command is sent, so the loop below has
            // to reconnect before the method returns.
            router.Stop();

            // endTime counts only the sleeps, not the time spent in ConnectToServer, so there are
            // at most 30000 / 3000 = 10 connect attempts, each after a 3000 ms wait.
            int endTime = 0;
            while (!router.IsConnected && endTime < UPDATE_FIRMWARE_TIMEOUT)
            {
                // Wait while updating
                Thread.Sleep(UPDATE_FIRMWARE_DELAY);
                endTime += UPDATE_FIRMWARE_DELAY;

                try
                {
                    router.ConnectToServer();
                }
                catch (CommunicationException)
                {
                    // we don't care
                }
            }
        }

        /// <summary>
        /// Only the exact strings "1.0.1" and "1.0.0" match; null or any other version returns
        /// false.
        /// </summary>
        public static bool IsServerWithOldUpdateFirmwareCommand(string serverVersion)
        {
            return serverVersion == "1.0.1" || serverVersion == "1.0.0";
        }

        #endregion Methods
    }
}
