// Stand-in for the Windows device setup API: a device's identification and resources.
using System;
using System.Collections.Generic;

namespace OSServices.SetupAPI
{
    public class DevInfo
    {
        public DevInfo(string Description, string FriendlyName, string VendorId, string ProductId, uint DevInst, List<object> Resources)
        {
            this.Description = Description;
            this.FriendlyName = FriendlyName;
            this.VendorId = VendorId;
            this.ProductId = ProductId;
            this.DevInst = DevInst;
            this.Resources = new Lazy<List<object>>(() => Resources);
        }

        public string Description { get; private set; }
        public string FriendlyName { get; private set; }

        /// <summary>
        /// Four upper-case hex digits.
        /// </summary>
        public string VendorId { get; private set; }
        public string ProductId { get; private set; }
        public uint DevInst { get; private set; }

        /// <summary>
        /// The allocated resources (IOResource for I/O port ranges), read when first asked for.
        /// </summary>
        public Lazy<List<object>> Resources { get; private set; }
    }
}
