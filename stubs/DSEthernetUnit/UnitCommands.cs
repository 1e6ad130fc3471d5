// Stand-in for the DriveMate Ethernet unit: the commands of the unit itself (version, addresses, log, information
// port, firmware and address update scripts, abort notifications).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Communication;

namespace DSEthernetUnit
{
    public partial class EthernetUnit
    {
        const int LOG_RECORDS_RETURNED = 20;

        readonly object __FirmwareLock = new object();
        byte[] __PendingFirmware;

        public string ServerVersion { get; set; } = "2.6.9";

        /// <summary>
        /// The unit's own addresses, as the IP update script last set them.
        /// </summary>
        public List<string> ServerIPs { get; private set; } = new List<string> { "127.0.0.1" };

        /// <summary>
        /// The firmware package (zip) installed by the last finished update.
        /// </summary>
        public byte[] InstalledFirmware { get; private set; }

        public bool AbortRequested { get; private set; }

        void RegisterUnitCommands()
        {
            RegisterStandard(Commands.GET_SERVER_VERSION, (command, client) => new object[] { ServerVersion });
            RegisterStandard(Commands.GET_SERVER_IPS, (command, client) => ServerIPs.Cast<object>().ToArray());
            RegisterStandard(Commands.LOG_GET_LAST_RECORDS, (command, client) =>
                new object[] { String.Join(Environment.NewLine, LastLogRecords(LOG_RECORDS_RETURNED)) });
            RegisterStandard(Commands.GET_SERVER_INFORMATION, (command, client) => new object[] { client.ClientAddress });

            RegisterQuick("SCRIPT_UPDATE_FIRMWARE_START", (request, answer) =>
            {
                byte[] package = request.Formatter.TakeByteArray(request.Payload);
                CheckFirmwarePackage(package);
                bool accepted;
                lock (__FirmwareLock)
                {
                    accepted = __PendingFirmware == null;
                    if (accepted)
                        __PendingFirmware = package;
                }
                answer.AddRange(request.Formatter.Serialize(accepted));
            });
            RegisterQuickWithoutAnswer("SCRIPT_UPDATE_FIRMWARE_FINISH", (request, answer) =>
            {
                lock (__FirmwareLock)
                {
                    if (__PendingFirmware == null)
                        throw new InvalidOperationException("No firmware update was started");
                    InstalledFirmware = __PendingFirmware;
                    __PendingFirmware = null;
                }
                DropConnections(); // the unit restarts with the new firmware
            });
            RegisterQuickWithoutAnswer("SCRIPT_UPDATE_FIRMWARE", (request, answer) =>
            {
                byte[] package = request.Formatter.TakeByteArray(request.Payload);
                CheckFirmwarePackage(package);
                InstalledFirmware = package;
                DropConnections();
            });
            RegisterQuickWithoutAnswer("SCRIPT_UPDATE_WELLALIN_IP", (request, answer) =>
            {
                ServerIPs = ReadAddresses(request);
            });
        }

        void HandleNotification(CommandPacket notification)
        {
            if (notification.CommandName == Commands.ABORT_OPERATION)
                AbortRequested = true;
            else if (notification.CommandName == Commands.CANCEL_ABORT_OPERATION)
                AbortRequested = false;
        }

        static void CheckFirmwarePackage(byte[] package)
        {
            try
            {
                using (var zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read))
                {
                    if (zip.Entries.Count == 0)
                        throw new InvalidDataException("empty");
                }
            }
            catch (InvalidDataException e)
            {
                throw new InvalidDataException("The firmware package is not a valid zip file: " + e.Message);
            }
        }

        /// <summary>
        /// The address list: either one address (the old form) or a count followed by that many addresses.
        /// </summary>
        static List<string> ReadAddresses(QuickRequest request)
        {
            int fieldsStart = 4 + BitConverter.ToInt32(request.Payload, 0) + 4; // after name, indexes and exception flag
            int first = request.Formatter.TakeIntegerBytes(request.Payload);
            if (fieldsStart + 4 + first == request.Payload.Length)
                return new List<string> { System.Text.Encoding.ASCII.GetString(request.Payload, fieldsStart + 4, first) };

            var addresses = new List<string>(first);
            for (int i = 0; i < first; i++)
                addresses.Add(request.Formatter.DeserializeName(request.Payload));
            return addresses;
        }
    }
}
