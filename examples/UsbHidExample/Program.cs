/*
 * Starts the SDK helper program, prints everything it writes, then drives one Sennheiser driver
 * through four stages in order: the handshake, a fixed list of softphone requests, headset button
 * events typed into the helper's standard input, and HID report reads and writes against a
 * temporary file. A Snom driver then opens the same file. The helper process, the headset object
 * and the temporary file live for the whole run and are released at the end in a set order: the
 * headset, then the helper's input, then the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using usbHID;
using usbHID.Constructor;

namespace UsbHidExample
{
    /// <summary>
    /// Drives the headset drivers against the SDK helper stand-in and a plain file standing in for
    /// the HID device.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var helperExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SennheiserSdk.exe");
            bool onWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // On Windows the helper runs directly. Elsewhere it runs under mono, with its path in
            // quotes so that a path containing spaces stays one argument.
            var helper = Process.Start(new ProcessStartInfo(onWindows ? helperExe : "mono", onWindows ? "" : "\"" + helperExe + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            // Blocks until the helper prints its first line. The helper prints that line only
            // after writing its port into the SDK config file, so every stage below starts after
            // that file exists.
            Console.WriteLine("[sdk] " + helper.StandardOutput.ReadLine());
            // The reader thread is a background thread, so it doesn't keep the process alive. It
            // ends when the helper closes its output.
            new Thread(() => { string line; while ((line = helper.StandardOutput.ReadLine()) != null) Console.WriteLine("[sdk] " + line); }) { IsBackground = true }.Start();

            Console.WriteLine("== 1. Handshake");
            var headset = new Sennheiser();
            headset.OnAcceptIncomingCall += () => Console.WriteLine("OnAcceptIncomingCall raised");
            headset.OnEndCall += () => Console.WriteLine("OnEndCall raised");
            headset.Init();
            headset.Connect();
            // Gives the handshake a second to complete before any request is sent.
            Thread.Sleep(1000);

            Console.WriteLine("== 2. Softphone to headset");
            Action[] requests =
            {
                () => headset.DoIncomingCall(1, "Alice & Bob"), () => headset.CallAcceptedFromSF(1), () => headset.EndCallFromSF(1),
                () => headset.StopRingingFromSF(2), () => headset.OugoingCallFromSF(3, "Carol"), () => headset.OutgoingCallAccepted(3),
                () => headset.OutgoingCallRejected(4), () => headset.UserLogout(), () => headset.CloseConnection(),
            };
            foreach (var request in requests)
            {
                request();
                Thread.Sleep(300);
            }

            Console.WriteLine("== 3. Headset buttons");
            foreach (var evt in new[] { "EvtInCallAccepted", "EvtMuteSoftphone", "EvtUnmuteSoftphone", "EvtCallEnded" })
            {
                // The helper's Main acts only on a line of exactly two space-separated parts whose
                // second part parses as an int, for example "EvtCallEnded 5". It ignores any other
                // line.
                helper.StandardInput.WriteLine(evt + " 5");
                Thread.Sleep(300);
            }

            Console.WriteLine("== 4. HID reports (a plain file stands in for the device)");
            var deviceFile = Path.GetTempFileName();
            // Writes four bytes: the IN_BUTTON_TRUE and IN_BUTTON_FALSE opcodes, each followed by
            // a zero byte, for the device reads that follow.
            File.WriteAllBytes(deviceFile, new byte[] { (byte)HidOpcodes.IN_BUTTON_TRUE, 0, (byte)HidOpcodes.IN_BUTTON_FALSE, 0 });
            // The device info is replaced before Open is called, so Open works on the temporary
            // file's path.
            headset.m_deviceInfo = new HIDInfo("Headset", "0001", "Sennheiser", deviceFile, 0x1395, 0x0001);
            headset.OnReceiveOpcode += report => Console.WriteLine("OnReceiveOpcode: " + BitConverter.ToString(report));
            Console.WriteLine("Open: " + headset.Open());
            // Polls every 50 ms until IsConnected turns false. The loop has no timeout.
            while (headset.Device.IsConnected)
                Thread.Sleep(50);
            headset.Ring();
            headset.StopRing();
            headset.StartCom();
            headset.StopCom();
            headset.RefreshCom();
            headset.CloseAudio();
            Console.WriteLine("DoubleRing: " + headset.DoubleRing());
            // FileShare.ReadWrite lets the file be read while the driver may still hold it open.
            using (var device = new FileStream(deviceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var written = new byte[device.Length];
                device.Read(written, 0, written.Length);
                Console.WriteLine("Device file: " + BitConverter.ToString(written));
            }
            var snom = new Snom(new HIDInfo("Snom", "0002", "Snom", deviceFile, 0x0001, 0x0002));
            Console.WriteLine("Snom Open: " + snom.Open());
            snom.Ring();
            snom.StopRing();

            Console.WriteLine("== 6. Dispose");
            headset.Dispose();
            Thread.Sleep(500);
            // Closing the helper's input ends its ReadLine loop, so its Main disposes and returns,
            // and WaitForExit can then return.
            helper.StandardInput.Close();
            helper.WaitForExit();
            File.Delete(deviceFile);
        }
    }
}
