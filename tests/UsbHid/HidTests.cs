/*
 * Tests for the USB HID headset drivers, using a temporary file in place of the device. Each test
 * opens the device through either the driver's Open method or Device.Open. It then drives reads,
 * command writes or disposal, and checks the file's bytes, the raised reports and whether the file
 * handle was released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using usbHID;
using usbHID.Constructor;
using Xunit;

namespace Tests.UsbHid
{
    /// <summary>
    /// A plain file stands in for the headset's HID device.
    /// </summary>
    public sealed class HidTests : IDisposable
    {
        /// <summary>
        /// Path.GetTempFileName creates an empty file, and xUnit builds a new instance for each
        /// test, so each test gets its own device file; Dispose deletes it.
        /// </summary>
        private readonly string m_deviceFile = Path.GetTempFileName();

        private HIDInfo Info(string path) => new HIDInfo("Headset", "0001", "Sennheiser", path, 0x1395, 0x0001);

        private byte[] DeviceBytes()
        {
            // FileShare.ReadWrite is needed because the driver may still hold the file open, as in
            // CommandsWriteTheirReports, which reads before disposing.
            using (var stream = new FileStream(m_deviceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                return bytes;
            }
        }

        public void Dispose()
        {
            File.Delete(m_deviceFile);
        }

        [Fact]
        public void OpenStartsTheReadThreadThatRaisesEachReportUntilTheDeviceIsGone()
        {
            // Four bytes make two two-byte reports; the test then waits for a third report, whose
            // contents it does not check, raised before IsConnected turns false.
            File.WriteAllBytes(m_deviceFile, new byte[] { 4, 0, 6, 0 });
            var headset = new Sennheiser { m_deviceInfo = Info(m_deviceFile) };
            var reports = new List<byte[]>();
            // Reports are raised on the driver's read thread, so the list is locked both here and
            // in the wait conditions.
            headset.OnReceiveOpcode += report => { lock (reports) reports.Add(report); };
            Assert.True(headset.Open());
            Assert.True(Wait.Until(() => { lock (reports) return reports.Count == 3; }));
            Assert.Equal(new byte[] { 4, 0 }, reports[0]);
            Assert.Equal(new byte[] { 6, 0 }, reports[1]);
            Assert.False(headset.Device.IsConnected);
            // Opened again once the device is gone, it is read again from the start.
            Assert.True(headset.Open());
            Assert.True(Wait.Until(() => { lock (reports) return reports.Count == 6; }));
            Assert.Equal(new byte[] { 4, 0 }, reports[3]);
            headset.Dispose();
        }

        [Fact]
        public void DisposeReleasesTheDevice()
        {
            var headset = new Sennheiser();
            Assert.True(headset.Device.Open(Info(m_deviceFile)));
            headset.Dispose();
            Assert.False(headset.Device.IsConnected);
            // Opening with FileShare.None throws if any handle to the file is still open, so
            // getting past this line shows that Dispose closed the device.
            using (new FileStream(m_deviceFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }

        [Fact]
        public void CommandsWriteTheirReports()
        {
            var headset = new Sennheiser();
            Assert.True(headset.Device.Open(Info(m_deviceFile)));
            headset.Ring();
            headset.StopRing();
            headset.StartCom();
            headset.StopCom();
            headset.RefreshCom();
            headset.CloseAudio();
            Assert.True(headset.DoubleRing());
            // The whole file is compared, so it checks both the bytes each command wrote and the
            // order of the calls.
            Assert.Equal(new byte[] { 3, 8, 3, 9, 3, 1, 3, 0, 3, 1, 3, 0, 3, 2, 3, 0, 3, 0, 3, 2, 3, 0, 3, 10, 3, 11 }, DeviceBytes());
            headset.Dispose();
        }

        [Fact]
        public void FailedOpenLeavesTheDeviceDisconnectedAndWritesNothing()
        {
            // The path does not exist, so Open fails and every later call runs against a device
            // that never connected.
            var headset = new Sennheiser { m_deviceInfo = Info(m_deviceFile + ".missing") };
            Assert.False(headset.Open());
            Assert.False(headset.Device.IsConnected);
            Assert.False(headset.DoubleRing());
            var report = new byte[] { 9, 9 };
            // A read on the unconnected device must leave the buffer exactly as it was.
            headset.Device.Read(report);
            Assert.Equal(new byte[] { 9, 9 }, report);
            headset.Dispose();
        }

        [Fact]
        public void SnomOpensItsDeviceAndPrintsItsRings()
        {
            using (var console = new ConsoleCapture())
            {
                var snom = new Snom(Info(m_deviceFile));
                Assert.True(snom.Open());
                Assert.True(snom.Device.IsConnected);
                snom.Ring();
                snom.StopRing();
                int ring = console.Text.IndexOf("Lancement de la sonnerie");
                // Both texts must be present, and the ring-start line must come before the
                // ring-stop line; the captured text is the failure message.
                Assert.True(ring >= 0 && ring < console.Text.IndexOf("Arret de la sonnerie"), console.Text);
                ((IDisposable)snom).Dispose();
                Assert.False(snom.Device.IsConnected);
                using (new FileStream(m_deviceFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            }
        }
    }
}
