// Stand-in for the Windows service control layer: the state of a kernel-driver service (installed, running), kept
// for the process, and the thread's last error code. Starting a driver's service loads the driver into the simulated
// machine (the LLHelpers stand-in), which knows only its own drivers; a failing call sets the last error, as the
// service control manager's calls do, instead of throwing.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace OSServices
{
    public class Service
    {
        public enum ServiceState
        {
            NotInstalled,
            Stopped,
            Running
        }

        [ThreadStatic]
        static int __LastError;

        static readonly Dictionary<string, ServiceState> __States = new Dictionary<string, ServiceState>();

        readonly string __DriverFile;
        readonly string __Name;

        public Service(string DriverFile, string Name)
        {
            if (String.IsNullOrEmpty(Name))
                throw new ArgumentException(null, "Name");
            __DriverFile = DriverFile;
            __Name = Name;
        }

        public string DriverFile
        {
            get { return __DriverFile; }
        }

        public ServiceState State
        {
            get
            {
                lock (__States)
                {
                    ServiceState state;
                    return __States.TryGetValue(__Name, out state) ? state : ServiceState.NotInstalled;
                }
            }
        }

        /// <summary>
        /// Registers the driver service (an installed service stays as it is).
        /// </summary>
        public void Install()
        {
            lock (__States)
                if (!__States.ContainsKey(__Name))
                    __States[__Name] = ServiceState.Stopped;
        }

        const int ERROR_FILE_NOT_FOUND = 2;
        const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;

        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        static extern bool LoadKernelDriver(string DriverFile);

        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        static extern bool UnloadKernelDriver(string DriverFile);

        public void Start()
        {
            if (State == ServiceState.NotInstalled)
                SetLastError(ERROR_SERVICE_DOES_NOT_EXIST);
            else if (!LoadKernelDriver(__DriverFile ?? ""))
                SetLastError(ERROR_FILE_NOT_FOUND);
            else
                Move(ServiceState.Running);
        }

        /// <summary>
        /// A service that is installed but already stopped stops again here without an error, while
        /// the service control manager refuses to stop a service that is not running
        /// (ERROR_SERVICE_NOT_ACTIVE).
        /// </summary>
        public void Stop()
        {
            if (State == ServiceState.NotInstalled)
                SetLastError(ERROR_SERVICE_DOES_NOT_EXIST);
            else
            {
                UnloadKernelDriver(__DriverFile ?? "");
                Move(ServiceState.Stopped);
            }
        }

        public void Uninstall()
        {
            lock (__States)
                __States.Remove(__Name);
        }

        void Move(ServiceState To)
        {
            lock (__States)
            {
                if (__States.ContainsKey(__Name))
                    __States[__Name] = To;
            }
        }

        /// <summary>
        /// The last error code set by a call of this layer on this thread.
        /// </summary>
        public static int GetLastError()
        {
            return __LastError;
        }

        internal static void SetLastError(int error)
        {
            __LastError = error;
        }
    }
}
