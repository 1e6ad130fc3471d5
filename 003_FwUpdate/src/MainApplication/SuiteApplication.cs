using System.Windows;
using ATADevices;
using Logger;

namespace MainApplication
{
    /// <summary>
    /// The program's WPF application. It opens the affhdd IDE driver when it is created, before the main window, so that
    /// the window can detect the IDE/SATA controllers, and lets the driver go at exit (its finalizer closes the device
    /// and removes the service).
    /// </summary>
    public class SuiteApplication : Application
    {
        public SuiteApplication()
        {
            IDEDriver.InitDriver();
            try
            {
                IDEDriver.Driver.Open();
            }
            catch (IDEDriverException ex)
            {
                Log.WriteLine("SuiteApplication", LogSeverity.Error, "The IDE driver cannot be opened: {0}", ex.Message);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            IDEDriver.Driver = null;
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            base.OnExit(e);
        }
    }
}
