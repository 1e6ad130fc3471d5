using System.Collections.Generic;
using OSServices;
using Common;
using NetFSTools;
using OSServices.SetupAPI;
using Communication;

namespace ATADevices
{
    /// <summary>
    /// информация о вендоре, продукте, серийный номер и т.д.
    /// </summary>
    public class USBDeviceInformation
    {
        /// <summary>
        /// Карта интерфейсов конфигурации девайса
        /// </summary>
        private Dictionary<byte, USB_INTERFACE_DESCRIPTOR> __InterfaceInfos = new Dictionary<byte, USB_INTERFACE_DESCRIPTOR>();
        /// <summary>
        /// Карта эндпойнтов интерфейсов девайса
        /// </summary>
        private Dictionary<uint, List<USB_ENDPOINT_DESCRIPTOR>> __EndpointInfos = new Dictionary<uint, List<USB_ENDPOINT_DESCRIPTOR>>();
        /// <summary>
        /// Описание конфигурации
        /// </summary>
        private USB_CONFIGURATION_DESCRIPTOR __Configuration;
        /// <summary>
        /// Internal secial constructor (use factory methods in USBDevice class for device information reading)
        /// </summary>
        /// <param name="Config">конфигурация девайса</param>
        internal USBDeviceInformation(USB_CONFIGURATION_DESCRIPTOR Config)
        {
            __Configuration = Config;
        }
        internal void AddInterfaceInformation(USB_INTERFACE_DESCRIPTOR id)
        {
            // Keyed by bInterfaceNumber, so a later descriptor with the same number replaces the
            // earlier one.
            __InterfaceInfos[id.bInterfaceNumber] = id;
        }

        /// <summary>
        /// Карта интерфейсов конфигурации девайса
        /// </summary>
        public Dictionary<byte, USB_INTERFACE_DESCRIPTOR> InterfaceInfos
        {
            // Returns the stored dictionary itself, so changes made by callers change this object.
            get { return __InterfaceInfos; }
        }

        /// <summary>
        /// Карта эндпойнтов интерфейсов девайса
        /// </summary>
        public Dictionary<uint, List<USB_ENDPOINT_DESCRIPTOR>> EndpointInfos
        {
            // Returns the stored dictionary itself, so changes made by callers change this object.
            get { return __EndpointInfos; }
        }

        /// <summary>
        /// Appends endpoints in call order and creates the list on the first endpoint of an
        /// interface. Duplicate descriptors are kept.
        /// </summary>
        internal void AddEndpointInformation(uint ifaceindex, USB_ENDPOINT_DESCRIPTOR ei)
        {
            List<USB_ENDPOINT_DESCRIPTOR> Endpoints;
            if (__EndpointInfos.TryGetValue(ifaceindex, out Endpoints))
            {
                Endpoints.Add(ei);
                return;
            }

            __EndpointInfos[ifaceindex] = Endpoints = new List<USB_ENDPOINT_DESCRIPTOR>();
            Endpoints.Add(ei);
            return;
        }

        /// <summary>
        /// Описание конфигурации
        /// </summary>
        public USB_CONFIGURATION_DESCRIPTOR Configuration
        {
            get { return __Configuration; }
        }

    }
}
