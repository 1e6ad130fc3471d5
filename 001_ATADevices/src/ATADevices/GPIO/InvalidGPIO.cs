namespace ATADevices.GPIO
{
    /// <summary>
    /// This is a valid, but not "real" implementation of a DriveMateGPIO class.
    /// </summary>
    public class InvalidGPIO : DriveMateGPIO
    {
        /// <summary>
        /// Passes null to the base constructor. Feature writes, sounds and measure jobs do nothing.
        /// </summary>
        public InvalidGPIO()
            :
            base(null)
        {
        }

        /// <summary>
        /// Set of device feature using GPIO protocol.
        /// </summary>
        /// <param name="Feature">Feature that is to be set.</param>
        /// <param name="Value">A value to be set</param>
        protected override void SetFeature(DriveMateGPIOFeatures Feature, uint Value)
        {
        }

        protected override byte GetFeatureB(DriveMateGPIOFeatures Feature)
        {
            return 1; // No button was pressed
        }

        protected override void GetFeatureB2(DriveMateGPIOFeatures Feature, out byte b1, out byte b2)
        {
            // Both bytes return 1, the same value GetFeatureB returns.
            b1 = 1;
            b2 = 1;
        }

        protected override uint GetFeatureD(DriveMateGPIOFeatures Feature)
        {
            return 1;
        }

        public override void PlaySound(byte[] sound)
        {
        }

        public override DriveMateGPIOStatus Ping()
        {
            // Ping always reports gsFail, even though the other members return quietly.
            return DriveMateGPIOStatus.gsFail;
        }

        public override void StartMeasureJob(int ReportingPeriod, bool DebugMode)
        {
        }

        public override void StopMeasureJob()
        {
        }
    }
}
