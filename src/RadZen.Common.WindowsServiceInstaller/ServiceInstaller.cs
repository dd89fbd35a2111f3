/*
 * Wraps the Win32 Service Control Manager calls that create or update, start, stop and delete a
 * service by name. Each public method opens its own SCM handle and a service handle with only the
 * access it needs, inside using blocks so both are released even when it throws. Failures are
 * reported by throwing with the last Win32 error attached. InstallService chains the existence
 * check, creation and configuration update, and UninstallService chains a best-effort stop with
 * removal. Calls share no state beyond the constant access masks.
 */
using System;
using PInvoke;
using static PInvoke.AdvApi32;

namespace RadZen.Common.WindowsServiceInstaller
{
    public class ServiceInstaller
    {
        /// <summary>
        /// This is Win32 SERVICE_NO_CHANGE: cast to a service type or error control, it tells
        /// ChangeServiceConfig to leave that setting as it is.
        /// </summary>
        private const uint ServiceNoChange = 0xFFFFFFFF;
        /// <summary>
        /// These are service access rights requested from OpenService, and each method asks only
        /// for what its call needs; StopService, for example, combines stop and query status.
        /// </summary>
        private const uint ServiceChangeConfig = 0x0002;
        private const uint ServiceStart = 0x0010;
        private const uint ServiceStop = 0x0020;
        private const uint ServiceQueryStatus = 0x0004;
        private const uint ScManagerAllAccess = 0xF003F;

        public static void InstallService(
            string binaryPath, string serviceName, string displayName, string description,
            string serviceUser, string serviceUserPassword,
            ServiceType serviceType = (ServiceType)ServiceNoChange, 
            ServiceStartType serviceStartType = ServiceStartType.SERVICE_AUTO_START,
            ServiceErrorControl serviceErrorControl = (ServiceErrorControl)ServiceNoChange)
        {

            // Creation happens only when the service cannot be opened. The ChangeService call
            // below runs in both cases, so an existing service gets its binary path and start type
            // rewritten, while type and error control default to no change.
            if (!CheckServiceExists(serviceName))
            {
                CreateService(binaryPath, serviceName, displayName, description, serviceUser, serviceUserPassword);
            }

            ChangeService(serviceName, binaryPath, serviceType, serviceStartType, serviceErrorControl);
        }

        public static void UninstallService(string serviceName)
        {
            try
            {
                // Stop failures, such as a service that is already stopped or absent, are
                // swallowed so that removal is still attempted.
                StopService(serviceName);
            }
            catch (Exception)
            {

            }
            RemoveService(serviceName);
        }

        public static bool CheckServiceExists(string serviceName)
        {
            var exists = false;
            using (var handle = OpenSCManager(null, null, Kernel32.ACCESS_MASK.GenericRight.GENERIC_WRITE))
            {
                if (handle.IsInvalid)
                {
                    throw new Exception(
                        $"Unable to open SCM to check service {serviceName}. {GetError()}");
                }

                // Any failure to open the service counts as not existing; only a failure to open
                // the SCM throws.
                using (var serviceHandle = OpenService(handle, serviceName, ServiceChangeConfig))
                {
                    if (!serviceHandle.IsInvalid)
                    {
                        exists = true;
                    }
                }
            }

            return exists;
        }

        public static void ChangeService(
            string serviceName, string binaryPath,
            ServiceType serviceType,
            ServiceStartType serviceStartType,
            ServiceErrorControl serviceErrorControl)
        {
            using (var scmHandle = OpenSCManager(null, null, Kernel32.ACCESS_MASK.GenericRight.GENERIC_WRITE))
            {
                if (scmHandle.IsInvalid)
                {
                    throw new Exception(
                        $"Unable to open SCM to update service {serviceName}. {GetError()}");
                }

                using (var serviceHandle = OpenService(scmHandle, serviceName, ServiceChangeConfig))
                {
                    if (serviceHandle.IsInvalid)
                    {
                        throw new Exception(
                            $"Unable to open service [{serviceName}] for update. {GetError()}");
                    }

                    // The trailing nulls leave load order group, dependencies, account, password
                    // and display name unchanged, so only binary path, type, start type and error
                    // control can change.
                    if (!ChangeServiceConfig(serviceHandle, serviceType, serviceStartType, serviceErrorControl,
                        binaryPath, null, 0, null, null, null, null))
                    {
                        throw new Exception(
                            $"Failed to update service [{serviceName}]. {GetError()}");
                    }

                }
            }
        }

        public static void LaunchService(string serviceName)
        {
            using (var scmHandle = OpenSCManager(null, null, ScManagerAllAccess))
            {
                if (scmHandle.IsInvalid)
                {
                    throw new Exception(
                        $"Unable to open SCM to start service {serviceName}. {GetError()}");
                }

                using (var serviceHandle = OpenService(scmHandle, serviceName, ServiceStart))
                {
                    if (serviceHandle.IsInvalid)
                    {
                        throw new Exception(
                            $"Unable to open service [{serviceName}] to start it. {GetError()}");
                    }

                    // Passes no start arguments, and the method returns as soon as StartService
                    // succeeds, without polling the way StopService does.
                    if (!StartService(serviceHandle, 0, null))
                    {
                        throw new Exception(
                            $"Failed to start service [{serviceName}]. {GetError()}");
                    }

                }
            }
        }

        /// <summary>
        /// Reads the thread's last Win32 error as its enum name or code, so it must run right after
        /// the failing call, before another API call can overwrite it.
        /// </summary>
        private static string GetError()
        {
            try
            {
                return Kernel32.GetLastError().ToString();
            }
            catch (Exception)
            {
                return "Unknown error.";
            }
        }

        public static void StopService(string serviceName)
        {
            using (var scmHandle = OpenSCManager(null, null, Kernel32.ACCESS_MASK.GenericRight.GENERIC_EXECUTE))
            {
                if (scmHandle.IsInvalid)
                {
                    throw new Exception(
                        $"Unable to open SCM to stop service {serviceName}. {GetError()}");
                }

                using (var serviceHandle = OpenService(scmHandle, serviceName, ServiceStop | ServiceQueryStatus))
                {
                    if (serviceHandle.IsInvalid)
                    {
                        throw new Exception(
                            $"Unable to open service [{serviceName}] to stop it. {GetError()}");
                    }

                    SERVICE_STATUS serviceStatus = new SERVICE_STATUS();
                    // ControlService fills serviceStatus with the state after the stop request, so
                    // the loop below starts from that state. It fails, and this throws, when the
                    // service is not running.
                    if (!ControlService(serviceHandle, ServiceControl.SERVICE_CONTROL_STOP, ref serviceStatus))
                    {
                        throw new Exception(
                            $"Failed to stop service [{serviceName}]. {GetError()}");
                    }

                    var waitStart = DateTime.Now;
                    // Polls every 500 ms while the stop is pending. The timeout check runs before
                    // each sleep, so it throws on the first check past 10 s, after about 20 polls.
                    while (serviceStatus.dwCurrentState == ServiceState.SERVICE_STOP_PENDING)
                    {
                        if ((DateTime.Now - waitStart).TotalSeconds > 10)
                        {
                            throw new TimeoutException(
                                $"Timed out waiting for service [{serviceName}] to stop.");
                        }
                        System.Threading.Thread.Sleep(500);
                        if (!QueryServiceStatus(serviceHandle, ref serviceStatus))
                        {
                            throw new Exception(
                                $"Failed to query status of service [{serviceName}]. {GetError()}");
                        }
                    }

                    // Any state other than stopped after polling, such as running again, is
                    // reported as a failure.
                    if (serviceStatus.dwCurrentState != ServiceState.SERVICE_STOPPED)
                    {
                        throw new Exception(
                            $"Failed to stop service [{serviceName}]. {GetError()}");
                    }
                }
            }
        }

        public static void RemoveService(string serviceName)
        {
            using (var scmHandle = OpenSCManager(null, null, Kernel32.ACCESS_MASK.GenericRight.GENERIC_WRITE))
            {
                if (scmHandle.IsInvalid)
                {
                    throw new Exception(
                        $"Unable to open SCM to remove service {serviceName}. {GetError()}");
                }

                // Only DELETE access is requested, which is all DeleteService needs.
                using (var serviceHandle = OpenService(scmHandle, serviceName, Kernel32.ACCESS_MASK.StandardRight.DELETE))
                {
                    if (serviceHandle.IsInvalid)
                    {
                        // The error is read at once so a missing service can be told apart, and
                        // treating that case as success makes removal repeatable.
                        var err = Kernel32.GetLastError();
                        if (err == Win32ErrorCode.ERROR_SERVICE_DOES_NOT_EXIST)
                        {
                            return;
                        }
                        throw new Exception(
                            $"Unable to open service [{serviceName}] for removal. {err}");
                    }

                    if (!DeleteService(serviceHandle))
                    {
                        throw new Exception(
                            $"Failed to delete service [{serviceName}]. {GetError()}");
                    }
                }
            }
        }

    }
}
