/*
 * Registers this executable with the Windows Service Control Manager, removes it again, and tests
 * whether it is registered, using P/Invoke into advapi32. Each method first opens the local
 * service control manager, then works on the service by name. InstallService and UnInstallService
 * report failure by throwing an Exception with a short message, which Main prints;
 * IsServiceInstalled returns false instead.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace nsAVGateway
{
    class ServiceHelpStuff
    {
        // These structs, variables and functions are necessary for handling Service API's
        private const int SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        private const int SERVICE_DEMAND_START = 0x00000003;
        private const int SERVICE_ERROR_NORMAL = 0x00000001;
        private const int STANDARD_RIGHTS_REQUIRED = 0xF0000;
        private const int SERVICE_QUERY_CONFIG = 0x00000001;
        private const int SERVICE_CHANGE_CONFIG = 0x00000002;
        private const int SERVICE_QUERY_STATUS = 0x00000004;
        private const int SERVICE_ENUMERATE_DEPENDENTS = 0x00000008;
        private const int SERVICE_START = 0x00000010;
        private const int SERVICE_STOP = 0x00000020;
        private const int SERVICE_PAUSE_CONTINUE = 0x00000040;
        private const int SERVICE_INTERROGATE = 0x00000080;
        private const int SERVICE_USER_DEFINED_CONTROL = 0x00000100;
        private const int SERVICE_DELETE = 0x00010000;
        private const int SC_MANAGER_CONNECT = 0x00001;
        private const int SC_MANAGER_CREATE_SERVICE = 0x00002;
        private const int SC_MANAGER_ENUMERATE_SERVICE = 0x00004;
        private const int SC_MANAGER_LOCK = 0x00008;
        private const int SC_MANAGER_QUERY_LOCK_STATUS = 0x00010;
        private const int SC_MANAGER_MODIFY_BOOT_CONFIG = 0x00020;
        const int SERVICE_CONFIG_DESCRIPTION = 0x000001;
        private const int SC_MANAGER_ALL_ACCESS = 0xF003F;
        private const int SERVICE_ALL_ACCESS = 0xF01FF;
        private const int SERVICE_AUTO_START = 0x00000002;

        /// <summary>
        /// Marshalled as an ANSI string pointer, the layout ChangeServiceConfig2 expects for the
        /// SERVICE_CONFIG_DESCRIPTION info level.
        /// </summary>
        public struct SERVICE_DESCRIPTION
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpDescription;
        }

        /// <summary>
        /// Bound to ChangeServiceConfig2 under another name; its nonzero-on-success result is not
        /// checked by InstallService, so a failed description does not fail the install.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2", SetLastError = true)]
        public static extern int ChangeServiceDescription(IntPtr hService,
            int dwInfoLevel, [MarshalAs(UnmanagedType.Struct)] ref SERVICE_DESCRIPTION lpInfo);

        /// <summary>
        /// Passing null for the machine and database names opens the active service database on the
        /// local computer.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr OpenSCManager(string lpMachineName, string lpSCDB, int scParameter);

        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern IntPtr CreateService(IntPtr SC_HANDLE, string lpSvcName, string lpDisplayName,
        int dwDesiredAccess, int dwServiceType, int dwStartType, int dwErrorControl, string lpPathName,
        string lpLoadOrderGroup, int lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern void CloseServiceHandle(IntPtr SCHANDLE);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int StartService(IntPtr SVHANDLE, int dwNumServiceArgs, string lpServiceArgVectors);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr OpenService(IntPtr SCHANDLE, string lpSvcName, int dwDesiredAccess);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int DeleteService(IntPtr SVHANDLE);

        /// <summary>
        /// Called with a module handle of 0, it returns the full path of the current process's
        /// executable.
        /// </summary>
        [DllImport("kernel32")]
        public static extern int GetModuleFileName(int iHandle, StringBuilder lpFilePath, int iFilePathLength);

        public static void InstallService(string svcName, string svcDispName, string svcUserName, string svcPassword)
        {
            // 255-character buffer; GetModuleFileName truncates a longer path to fit it.
            StringBuilder sb = new StringBuilder(255);

            GetModuleFileName(0, sb, 255);

            // The path is quoted so that the service control manager reads a path containing
            // spaces as a single executable name.
            string svcPath = "\"" + sb.ToString() + "\"";

            IntPtr sc_handle = IntPtr.Zero;

            try
            {
                // Only the right to create services is requested, which is all CreateService
                // needs.
                sc_handle = OpenSCManager(null, null, SC_MANAGER_CREATE_SERVICE);

                if (sc_handle.ToInt32() != 0)
                {
                    // Creates an own-process service that starts automatically; null for the
                    // account name makes it run as LocalSystem. CreateService also fails when a
                    // service with this name already exists, which ends up in the exception below.
                    IntPtr sv_handle = ServiceHelpStuff.CreateService(sc_handle, svcName, svcDispName,
                        SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS,
                        SERVICE_AUTO_START, SERVICE_ERROR_NORMAL, svcPath, null, 0, null, null,
                        null);
                    if (sv_handle.ToInt32() == 0)
                    {
                        throw new Exception("Could not install service");
                    }
                    else
                    {
                        // Set description
                        SERVICE_DESCRIPTION sd;

                        sd.lpDescription = "Example Alarm Company AlarmViewer Gateway";
                        ServiceHelpStuff.ChangeServiceDescription(sv_handle,
                            SERVICE_CONFIG_DESCRIPTION, ref sd);
                    }
                }
                else
                {
                    throw new Exception("Could not open control manager");
                }
            }
            finally
            {
                // The finally block closes the manager handle whether or not an exception was
                // thrown; the exception still reaches the caller.
                if (sc_handle != IntPtr.Zero)
                {
                    ServiceHelpStuff.CloseServiceHandle(sc_handle);
                }

            }

        }
        
        /// <summary>
        /// Needs full access to the manager and delete rights on the service; each step that
        /// returns a zero handle or result throws the same message. DeleteService marks the service
        /// for deletion, and Windows removes it once it is stopped and its handles are closed.
        /// </summary>
        public static void UnInstallService(string svcName)
        {
            IntPtr sc_hndl = ServiceHelpStuff.OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);

            if (sc_hndl.ToInt32() == 0)
            {
                throw new Exception("Could not uninstall service");
            }

            IntPtr svc_hndl = ServiceHelpStuff.OpenService(sc_hndl, svcName, SERVICE_DELETE);

            if (svc_hndl.ToInt32() == 0)
            {
                throw new Exception("Could not uninstall service");
            }

            int i = ServiceHelpStuff.DeleteService(svc_hndl);

            if (i == 0)
            {
                throw new Exception("Could not uninstall service");
            }

            ServiceHelpStuff.CloseServiceHandle(sc_hndl);
        }

        /// <summary>
        /// Returns true only when both the manager and the named service can be opened. Opening the
        /// manager with full access normally needs administrator rights, so without them the result
        /// is false and Main starts in console mode.
        /// </summary>
        public static bool IsServiceInstalled(string svcName)
        {
            bool retValue = false;

            IntPtr sc_hndl = ServiceHelpStuff.OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);

            if (sc_hndl.ToInt32() != 0)
            {
                IntPtr svc_hndl = ServiceHelpStuff.OpenService(sc_hndl, svcName, SERVICE_QUERY_CONFIG);

                if (svc_hndl.ToInt32() != 0)
                {
                    retValue = true;
                    ServiceHelpStuff.CloseServiceHandle(svc_hndl);
                }
            }
            ServiceHelpStuff.CloseServiceHandle(sc_hndl);

            return retValue;
        }

    }
}
