/*
 * Makes sure the SDK helper process is running. Initialize calls CheckSennheiserSdk, which looks
 * for a process named SenncomSDK and, if none exists, launches the executable from the Program
 * Files folder matching the OS bitness.
 */
using System;
using System.Diagnostics;
using DorleLia.Tools;

namespace DorleLia.Managers
{
    public class WirelessDeviceManager : Singleton<WirelessDeviceManager>, IDisposable
    {
        public WirelessDeviceManager() { }

        public WirelessDeviceManager Initialize()
        {
            CheckSennheiserSdk();

            return this;
        }

        #region Sennheiser

        public void CheckSennheiserSdk()
        {
            string filePath = "";
            // On a 64-bit OS the executable is expected under the 32-bit Program Files (x86)
            // folder.
            if (Environment.Is64BitOperatingSystem)
            {
                filePath = @"C:\Program Files (x86)\Sennheiser\SenncomSDK\SenncomSDK.exe";
            }
            else
            {
                filePath = @"C:\Program Files\Sennheiser\SenncomSDK\SenncomSDK.exe";
            }
            try
            {
                Process[] pname = Process.GetProcessesByName("SenncomSDK");
                if (pname != null && pname.Length == 0)
                {
                    // The returned handle is disposed at once; the started process keeps running.
                    Process.Start(filePath)?.Dispose();
                    Manager.Console.SendMessage(LogLevel.Debug, "Sennheiser sdk started", LogType.App);
                }
                // Releases the handles returned by GetProcessesByName.
                foreach (Process process in pname)
                    process.Dispose();
            }
            catch (Exception)
            {
                // Any failure, such as a missing executable, is logged and not rethrown.
                Manager.Console.SendMessage(LogLevel.Error, "Can't start sennheiser sdk", LogType.App);
            }
        }
        #endregion

        #region Dispose

        /// <summary>
        /// Nothing to release.
        /// </summary>
        void IDisposable.Dispose()
        {

        }

        #endregion
    }
}
