/*
 * Static helpers that cut off access: StopService stops a Windows service by name and waits for it
 * to stop, and LogOffUser ends the session through ExitWindowsEx in user32.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace LockyMonitor
{
    public class DisconnectNetwork
    {
        /// <summary>
        /// Failures to stop and timeouts are logged rather than thrown, and the final status is
        /// logged either way; e.g. the default of 5 gives a 5000 ms wait.
        /// </summary>
        public static void StopService(string serviceName, int timeoutSeconds = 5)
        {
            // Writes to the Windows event log under the LockyMonitor source, in addition to the
            // Logger output.
            EventLog.WriteEntry("LockyMonitor", "stopping service : " + serviceName);
            using (ServiceController service = new ServiceController(serviceName))
            {
                try
                {
                    // https://msdn.microsoft.com/en-us/library/system.serviceprocess.service.stop%28v=vs.110%29.aspx
                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutSeconds * 1000);                    
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
                catch (Exception ex)
                {
                    Logger.Log(" StopService - exception on StopService : " + ex.ToString());
                }
                Logger.Log(" StopService - service status of : " + serviceName + " is " + service.Status);
            }
        }       

        public static void LogOffUser()
        {
            // http://www.pinvoke.net/default.aspx/user32/ExitWindowsEx.html
            Logger.Log("LockMonitor logoff now");
            // The flag value is passed unchanged, and the Boolean result is not checked.
            NativeMethods.ExitWindowsEx(0x00000004, 0);
        }

        internal static class NativeMethods
        {
            [DllImport("user32", EntryPoint = "ExitWindowsEx")]
            public static extern bool ExitWindowsEx(uint uFlags, uint dwReason);
        }
    }
}
