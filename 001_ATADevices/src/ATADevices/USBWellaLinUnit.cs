/*
 * Process-wide holder for one DRMateController, created on first access to Instance. IsDetected is
 * true only while a controller is assigned.
 */
using OSServices;

namespace ATADevices
{
	public class USBWellaLinUnit
	{
		private static USBWellaLinUnit __Instance;

		public static USBWellaLinUnit Instance
		{
			get
			{
				if (__Instance == null)
					__Instance = new USBWellaLinUnit();
                return __Instance;
            }
        }

        private DRMateController __DRMateController;
        public bool IsDetected
        {
            get
            {
                return (__DRMateController != null);
            }
        }

        public DRMateController Controller
        {
			get { return __DRMateController; }
			// Assigning null makes IsDetected false again.
			set { __DRMateController = value; }
        }
	}
}
