/*
 * A static hub builds and holds the application-wide services: the SIP engine, the call, ringing
 * and device managers, the comhub manager and the console. It wires the ringing and USB events to
 * handlers here and persists configuration through a binary serializer. Initialize must run first,
 * since GetConfig and SetConfig use the serializer it creates. Dispose detaches the handlers,
 * disposes the services and clears Initialized, so the next Initialize rebuilds everything. USB
 * changes are throttled, delayed, then trigger a device rescan and a refresh of the parameter
 * page.
 */
using System;
using System.Threading.Tasks;
using DorleLia.Constantes;
using DorleLia.Tools;

namespace DorleLia.Managers
{
    public class Manager
    {
        public static ConfigApp Config;
        public static SipEngine SipEngine;
        public static CallManager Call;
        public static RingingManager Ringing;
        public static DeviceManager Device;
        public static Comhubmanager Comhub;
        public static ConsoleWindow Console;
        public static NotifManager Notification;
        public static Profile Profile;
        /// <summary>
        /// Serializes the background config writes made by SetConfig(ConfigApp).
        /// </summary>
        private static object m_objectLocker = new object();
        private static BinarySerializer m_binarySerializer;
        /// <summary>
        /// Keeps device scans and parameter-page refreshes from overlapping when several USB
        /// handlers pass the throttle.
        /// </summary>
        private static object m_deviceLocker = new object();
        /// <summary>
        /// Seconds since 1970, local time, of the last USB event that passed the throttle.
        /// </summary>
        private static double LastDeviceChangeTime = 0;
        /// <summary>
        /// Minimum spacing in seconds between accepted USB events.
        /// </summary>
        private static int TimeBeetweanRequest = 1;

        /// <summary>
        /// Read by Restart and the USB handler; this class never sets it.
        /// </summary>
        public static bool IsConnected = false;

        private static bool Initialized = false;

        public static void Initialize()
        {
            try
            {
                // Guard so repeated Initialize or Restart calls do not create services or attach
                // event handlers twice; only a SIP engine disposed since (after a failed
                // registration) is initialized again, with a fresh wrapper and its handlers.
                if (Initialized && !SipEngine.IsInitialized)
                    SipEngine = Singleton<SipEngine>.GetInstance().Initialize();
                if (Initialized){ return; }

                disposedValue = false;
                if (Console == null)
                {
                    Console = new ConsoleWindow();
                }

                // Create one instance of the config manager
                m_binarySerializer = new BinarySerializer();

                Comhub = new Comhubmanager();

                // Initialize sip engine
                SipEngine = Singleton<SipEngine>.GetInstance().Initialize();

                // Initialize call manager
                Call = Singleton<CallManager>.GetInstance().Initialize();

                // Initialize ringing manager
                Ringing = Singleton<RingingManager>.GetInstance().Initialize();

                // Initialize device manager
                Device = Singleton<DeviceManager>.GetInstance().Initialize();

                Ringing.OnRingingChangeState += Ringing_OnRingingChangeState;

                Device.OnUsbDeviceChanged += Device_OnUsbDeviceChanged;

                // Set only once everything is built, so an Initialize that threw runs again in full.
                Initialized = true;
            }
            catch (Exception e)
            {
                // Only the stack trace is logged and nothing is rethrown; the null check covers a
                // failure while the console itself is being created.
                Console?.SendMessage(LogLevel.Error, e.StackTrace, LogType.Manager);
            }

        }

        public static void Restart()
        {
            // Skipped while connected; otherwise Initialize either returns early or re-creates
            // whatever was torn down.
            if (!IsConnected)
            {
                Initialize();
            }
        }

        private static async void Device_OnUsbDeviceChanged(object sender, UsbChangeEventArgs e)
        {
            // Only the difference between two such stamps matters, so the epoch and local-time
            // base serve just as a seconds counter.
            TimeSpan t = DateTime.Now - new DateTime(1970, 1, 1);

            double TimeStamp = t.TotalSeconds;

            if (!IsConnected) return;

            // Example: last accepted at 1000.0 s, an event at 1000.8 s gives 1001 >= 1000.8 and is
            // dropped, while one at 1001.5 s passes.
            if (LastDeviceChangeTime + TimeBeetweanRequest >= TimeStamp) return;

            // The stamp is taken before the 1.5 s delay, so a second event can pass while the
            // first is still waiting; the lock below then orders their scans.
            LastDeviceChangeTime = TimeStamp;

            await Task.Delay(1500);

            lock (m_deviceLocker)
            {
                Device.SearchDevices(false);
                // The flag is raised only for the duration of ShowDevices and cleared again inside
                // the same lock. Before the parameter page exists there is nothing to refresh.
                if (MainWindow.m_paramPage != null)
                {
                    MainWindow.m_paramPage.m_byPassLockedBtn = true;
                    MainWindow.m_paramPage.ShowDevices();
                    MainWindow.m_paramPage.m_byPassLockedBtn = false;
                }

                Console.SendMessage(LogLevel.Info, "On usb device state change : " + e.ToString(),
                    LogType.Device);
            }
        }

        private static void Ringing_OnRingingChangeState(object sender, RingingEventArgs e)
        {
            try
            {
                // Shares the ringing manager's lock, so MakeRinging never runs alongside other
                // code holding that same object.
                lock (RingingManager.RingingLoopLocked)
                {
                    Ringing.MakeRinging(e.IsDoubleRinging, e.IsOneBip);
                    Console.SendMessage(LogLevel.Info, e.ToString(), LogType.Ringing);
                }
            }
            catch (Exception ex)
            {
                Console.SendMessage(LogLevel.Error, "An error occured durring ringing : \n" + ex.StackTrace,
                    LogType.Ringing);
            }

        }

        public static bool GetConfig(out ConfigApp config)
        {
            // The static Config is overwritten with whatever the serializer returned, even when
            // result is false.
            bool result = m_binarySerializer.GetConfig(out config);
            Config = config;

            return result;
        }

        /// <summary>
        /// Writes the current static Config synchronously, without taking m_objectLocker.
        /// </summary>
        public static void SetConfig()
        {
            m_binarySerializer.SetConfig(Config);
        }


        /// <summary>
        /// Runs the write on a thread-pool task under m_objectLocker; being async void, callers
        /// cannot await it, and Config changes only after the write returns.
        /// </summary>
        public static async void SetConfig(ConfigApp config)
        {
            await Task.Factory.StartNew(() =>
            {
                lock (m_objectLocker)
                {
                    m_binarySerializer.SetConfig(config);
                    Config = config;
                }
            });
        }

        /// <summary>
        /// Returns true only when all four core services exist and each reports IsInitialized; the
        /// console, comhub and notification manager are not checked.
        /// </summary>
        public static bool GetState()
        {
            bool isReady = false;
            bool servicesExist = Manager.Call != null && Manager.Ringing != null && Manager.Device != null && Manager.SipEngine != null;

            if (servicesExist)
            {
                isReady = servicesExist && (Manager.Call.IsInitialized && Manager.Ringing.IsInitialized && Manager.Device.IsInitialized && Manager.SipEngine.IsInitialized);
            }

            return isReady;
        }

        #region Dispose

        public static void DisposeAllServices()
        {
            // The first four services are dereferenced directly, so this expects Initialize to
            // have created them; Notification alone is null-checked.
            SipEngine.Dispose();
            Ringing.Dispose();
            Call.Dispose();
            Device.Dispose();
            Notification?.Dispose();
        }

        private static bool disposedValue = false;

        protected static void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls no-ops; Initialize resets disposedValue, so a rebuilt
            // Manager can be disposed again.
            if (!disposedValue)
            {
                if (disposing)
                {
                    Config = null;
                }

                // These detach the handlers attached in Initialize, which attaches them again once
                // Initialized is false.
                Ringing.OnRingingChangeState -= Ringing_OnRingingChangeState;
                Device.OnUsbDeviceChanged -= Device_OnUsbDeviceChanged;

                DisposeAllServices();

                Initialized = false;
                disposedValue = true;
            }
        }

        public static void Dispose()
        {
            Dispose(true);
        }


        #endregion
    }
}
