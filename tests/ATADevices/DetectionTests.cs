using System;
using ATADevices;
using Xunit;

namespace Tests.ATADevices
{
    /// <summary>
    /// Unplugging the simulated devices changes the whole process, so these tests run alone.
    /// </summary>
    [Collection(FixedPortsCollection.NAME)]
    public class DetectionTests
    {
        [Fact]
        public void UnitsAreCountedOnlyWhilePlugged()
        {
            Assert.Equal(1, GPIOHelper.NumberOfDevices);
            Environment.SetEnvironmentVariable("OSSERVICES_NO_DEVICES", "1");
            try
            {
                Assert.Equal(0, GPIOHelper.NumberOfDevices);
                Assert.Empty(HDCRecognizer.DetectDRMateControllers());
                Assert.Null(HDCRecognizer.DetectUSBWellaLin());
            }
            finally
            {
                Environment.SetEnvironmentVariable("OSSERVICES_NO_DEVICES", null);
            }
        }
    }
}
