using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace usbHID
{
    /// <summary>
    /// One HID device, whose reports are read and written through a FileStream on its path.
    /// </summary>
    public class HIDDev
    {
        private const uint GENERIC_READ_WRITE = 0xC0000000;
        private const uint FILE_SHARE_READ_WRITE = 3;
        private const uint OPEN_EXISTING = 3;
        private FileStream m_stream;

        public bool IsConnected { get; private set; }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        public bool Open(HIDInfo info)
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    // FileStream refuses device paths, so the handle comes from CreateFile.
                    var handle = CreateFile(info.Path, GENERIC_READ_WRITE, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
                    m_stream = handle.IsInvalid ? null : new FileStream(handle, FileAccess.ReadWrite, 1);
                }
                else
                {
                    m_stream = new FileStream(info.Path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
                }
            }
            catch (Exception)
            {
                m_stream = null;
            }
            IsConnected = m_stream != null;
            return IsConnected;
        }

        /// <summary>
        /// Fills the report from the device. A read at the end of the stream means the device is gone.
        /// </summary>
        public void Read(byte[] report)
        {
            if (m_stream == null)
                return;
            try
            {
                if (m_stream.Read(report, 0, report.Length) == 0)
                    IsConnected = false;
            }
            catch (Exception)
            {
                IsConnected = false;
            }
        }

        public bool Write(byte[] report)
        {
            if (m_stream == null)
                return false;
            try
            {
                m_stream.Write(report, 0, report.Length);
                m_stream.Flush();
                return true;
            }
            catch (Exception)
            {
                IsConnected = false;
                return false;
            }
        }

        /// <summary>
        /// Releases the device. A read still waiting on it ends the read loop when it returns.
        /// </summary>
        public void Close()
        {
            m_stream?.Dispose();
            m_stream = null;
            IsConnected = false;
        }
    }
}
