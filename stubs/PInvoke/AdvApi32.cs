// Stands in for the PInvoke.AdvApi32 package (not served): the service control manager calls RadZen.Common.WindowsServiceInstaller makes.
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PInvoke
{
    public static partial class AdvApi32
    {
        private const string Dll = "advapi32.dll";
        private const uint ScManagerCreateService = 0x0002;
        private const uint ServiceAllAccess = 0xF01FF;
        private const uint ServiceConfigDescription = 1;

        /// <summary>
        /// These enums hold only the members the callers use, while the package's enums carry the
        /// full Win32 sets, such as SERVICE_DISABLED or SERVICE_RUNNING.
        /// </summary>
        public enum ServiceType : uint { SERVICE_WIN32_OWN_PROCESS = 0x10 }

        public enum ServiceStartType : uint { SERVICE_AUTO_START = 2, SERVICE_DEMAND_START = 3 }

        public enum ServiceErrorControl : uint { SERVICE_ERROR_NORMAL = 1 }

        public enum ServiceControl : uint { SERVICE_CONTROL_STOP = 1 }

        public enum ServiceState : uint { SERVICE_STOPPED = 1, SERVICE_STOP_PENDING = 3 }

        [StructLayout(LayoutKind.Sequential)]
        public struct SERVICE_STATUS
        {
            public uint dwServiceType;
            public ServiceState dwCurrentState;
            public uint dwControlsAccepted;
            public uint dwWin32ExitCode;
            public uint dwServiceSpecificExitCode;
            public uint dwCheckPoint;
            public uint dwWaitHint;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SERVICE_DESCRIPTION
        {
            public string lpDescription;
        }

        public class SafeServiceHandle : SafeHandle
        {
            public SafeServiceHandle() : base(IntPtr.Zero, true) { }

            public override bool IsInvalid => handle == IntPtr.Zero;

            protected override bool ReleaseHandle() => CloseServiceHandle(handle);
        }

        [DllImport(Dll, SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern SafeServiceHandle OpenSCManager(string lpMachineName, string lpDatabaseName, Kernel32.ACCESS_MASK dwDesiredAccess);

        [DllImport(Dll, SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern SafeServiceHandle OpenService(SafeServiceHandle hSCManager, string lpServiceName, Kernel32.ACCESS_MASK dwDesiredAccess);

        [DllImport(Dll, SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ChangeServiceConfig(SafeServiceHandle hService, ServiceType dwServiceType, ServiceStartType dwStartType,
            ServiceErrorControl dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId,
            string lpDependencies, string lpServiceStartName, string lpPassword, string lpDisplayName);

        [DllImport(Dll, SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool StartService(SafeServiceHandle hService, int dwNumServiceArgs, string[] lpServiceArgVectors);

        [DllImport(Dll, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ControlService(SafeServiceHandle hService, ServiceControl dwControl, ref SERVICE_STATUS lpServiceStatus);

        [DllImport(Dll, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool QueryServiceStatus(SafeServiceHandle hService, ref SERVICE_STATUS lpServiceStatus);

        [DllImport(Dll, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteService(SafeServiceHandle hService);

        [DllImport(Dll, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseServiceHandle(IntPtr hSCObject);

        [DllImport(Dll, SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeServiceHandle CreateService(SafeServiceHandle hSCManager, string lpServiceName, string lpDisplayName,
            Kernel32.ACCESS_MASK dwDesiredAccess, ServiceType dwServiceType, ServiceStartType dwStartType, ServiceErrorControl dwErrorControl,
            string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

        [DllImport(Dll, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "ChangeServiceConfig2W")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ChangeServiceConfig2(SafeServiceHandle hService, uint dwInfoLevel, ref SERVICE_DESCRIPTION lpInfo);

        /// <summary>Creates an own-process, demand-start service and sets its description.</summary>
        public static void CreateService(string lpBinaryPathName, string lpServiceName, string lpDisplayName, string lpDescription,
            string lpServiceStartName, string lpPassword)
        {
            using (var scmHandle = OpenSCManager(null, null, ScManagerCreateService))
            {
                if (scmHandle.IsInvalid)
                {
                    throw new Win32Exception();
                }

                using (var serviceHandle = CreateService(scmHandle, lpServiceName, lpDisplayName, ServiceAllAccess,
                    ServiceType.SERVICE_WIN32_OWN_PROCESS, ServiceStartType.SERVICE_DEMAND_START, ServiceErrorControl.SERVICE_ERROR_NORMAL,
                    lpBinaryPathName, null, IntPtr.Zero, null, lpServiceStartName, lpPassword))
                {
                    var info = new SERVICE_DESCRIPTION { lpDescription = lpDescription };
                    if (serviceHandle.IsInvalid || !ChangeServiceConfig2(serviceHandle, ServiceConfigDescription, ref info))
                    {
                        throw new Win32Exception();
                    }
                }
            }
        }
    }
}
