using System;

namespace Communication
{
    /// <summary>
    /// Contain packet of data to serialize and to transmit between host and remote.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Name = {CommandName}, IsException = {IsException}, DataValues = {DataValues.Length}")]
    public sealed class DataPacket
    {
        private readonly string __CommandName;
        private readonly Byte __ControllerIndex;
        private readonly Byte __ChannelIndex;
        private readonly Byte __DeviceIndex;
        /// <summary>
        /// The caller's array is stored by reference. Later changes to its elements show through
        /// DataValues and affect Equals.
        /// </summary>
        private readonly DataValue[] __DataValues;
        // Object contains exception data.
        private readonly bool __IsException;

        #region Constructor

        /// <summary>
        /// Constructor of the <see cref="DataPacket"/> class.
        /// </summary>
        /// <param name="commandName">Command name.</param>
        /// <param name="controllerIndex">Controller Index.</param>
        /// <param name="channelIndex">Channel Index.</param>
        /// <param name="deviceIndex">Device Index.</param>
        /// <param name="isException">True if no data values and have exception, else False.</param>
        /// <param name="dataValues">Data values for transfer.</param>
        public DataPacket(string commandName, Byte controllerIndex, Byte channelIndex, Byte deviceIndex, 
            bool isException, DataValue[] dataValues)
        {
            if (String.IsNullOrEmpty(commandName))
            {
                throw new ArgumentException(null, "commandName");
            }

            // An empty array is accepted but null is not, so Equals can read Length without a null
            // check.
            if (dataValues == null)
            {
                throw new ArgumentNullException("dataValues");
            }

            __CommandName = commandName;
            __ControllerIndex = controllerIndex;
            __ChannelIndex = channelIndex;
            __DeviceIndex = deviceIndex;
            __IsException = isException;
            __DataValues = dataValues;
        } // End constructor DataPacket

        #endregion Constructor

        #region Properties

        /// <summary>
        /// Gets Controller Index.
        /// </summary>
        /// <value>A <see cref="System.Byte"/> value.</value>
        public Byte ControllerIndex
        {
            get { return __ControllerIndex; }
        } // End property ControllerIndex

        /// <summary>
        /// Gets Channel Index.
        /// </summary>
        /// <value>A <see cref="System.Byte"/> value.</value>
        public Byte ChannelIndex
        {
            get { return __ChannelIndex; }
        } // End property ChannelIndex

        /// <summary>
        /// Gets Device Index.
        /// </summary>
        /// <value>A <see cref="System.Byte"/> value.</value>
        public Byte DeviceIndex
        {
            get { return __DeviceIndex; }
        } // End property DeviceIndex

        /// <summary>
        /// Gets name of the command.
        /// </summary>
        public string CommandName
        {
            get { return __CommandName; }
        } // End property CommandName        

        /// <summary>
        /// Gets data values for transsfer to the client or to the host.
        /// </summary>
        public DataValue[] DataValues
        {
            get { return __DataValues; }
        } // End property DataValues

        /// <summary>
        /// Gets if the packet contain exception.
        /// </summary>
        public bool IsException
        {
            get { return __IsException; }
        } // End property IsException
        #endregion Properties

        /// <summary>
        /// Determines whether this instance is equal to another <see cref="DataPacket"/> instance.
        /// </summary>
        /// <param name="obj"><see cref="DataPacket"/> instance to compare.</param>
        /// <returns>True if current instance is equal to the parameter, otherwise false.</returns>
        public override bool Equals(Object obj)
        {
            DataPacket dataPacket = obj as DataPacket;

            if (dataPacket == null)
            {
                return false;
            }

            // The constructor rejects null and empty names, so only the Equals branch runs for
            // constructed packets.
            if (__CommandName == null ? dataPacket.__CommandName != null : !__CommandName.Equals(dataPacket.__CommandName))
            {
                return false;
            }

            if (__ControllerIndex != dataPacket.__ControllerIndex || __ChannelIndex != dataPacket.__ChannelIndex ||
                __DeviceIndex != dataPacket.__DeviceIndex)
            {
                return false;
            }

            if (__DataValues.Length != dataPacket.__DataValues.Length)
            {
                return false;
            }

            // Values are compared by position, so the same values in a different order make the
            // packets unequal. The comparison relies on DataValue.Equals.
            for (int i = 0; i < __DataValues.Length; i++)
            {
                DataValue value1 = __DataValues[i];
                DataValue value2 = dataPacket.__DataValues[i];

                if (!value1.Equals(value2))
                {
                    return false;
                }
            }

            // The exception flag is compared last. Two packets whose values are equal still differ
            // if only this flag differs.
            if (__IsException != dataPacket.__IsException)
            {
                return false;
            }

            return true;
        }
    } // End class DataPacket
}
