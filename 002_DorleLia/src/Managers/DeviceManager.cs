using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Windows.Interop;
using DorleLia.Exceptions;
using DorleLia.Tools;
using static DorleLia.Managers.UsbChangeEventArgs;

namespace DorleLia.Managers
{
    /// <summary>
    /// Classe permetteant de gerer les périphérique de l'ordinateur, découverte de nouveau périphérique grace a l'api des NAudio
    /// Cette classe est un Singleton (instance = Manager.Device)
    /// </summary>
    public class DeviceManager : Singleton<DeviceManager>, IDisposable
    {
        /// <summary>
        /// Variable correspondant à la liste des peripherique du softphone basé sur l'id NAudio
        /// </summary>
        private List<DeviceInfo> m_devicesListNAudio;
        /// <summary>
        /// Variable contenant la liste des devices mis a jour grace a pjsip
        /// </summary>
        private List<DeviceInfo> m_devicesListPjsip;

        /// <summary>
        /// Propriété correspondant à la liste des peripherique du softphone basé sur l'id NAudio
        /// </summary>
        public List<DeviceInfo> DevicesListNAudio { get { return m_devicesListNAudio; } set { m_devicesListNAudio = value; } }

        /// <summary>
        /// This only marks the instance initialized. The enumerator and endpoint callback exist
        /// only after Initialize, and SearchDefaultDevices and Dispose use them.
        /// </summary>
        public DeviceManager()
        {
            this.IsInitialized = true;
        }

        /// <summary>
        /// Méthode permettant de re-initialiser le manager des périphériques
        /// </summary>
        /// <returns></returns>
        public DeviceManager Initialize()
        {
            this.IsInitialized = true;
            disposedValue = false;

            // The callback is registered on this enumerator, so this same field must be kept to
            // unregister it in Dispose.
            this.deviceEnum = new MMDeviceEnumerator();
            this.notificationClient = new NotificationClientImplementation();
            // notifyClient holds the interface reference passed to
            // RegisterEndpointNotificationCallback, so Dispose unregisters that same object.
            notifyClient = notificationClient;

            deviceEnum.RegisterEndpointNotificationCallback(notifyClient);

            return this;
        }

        /// <summary>
        /// Méthode sans effet, conservée pour la gestion des casques sans-fil
        /// </summary>
        public void HeadsetWirelessCapable()
        {
        }

        /// <summary>
        /// Methode essantielle qui recupere la liste des périphératiques de l'ordinateur à partir de l'api NAudio
        /// Methode qui load les périphériques et setup les champs wpf en conséquence
        /// </summary>
        public void SearchDevices(bool firstStart = false)
        {
            try
            {
                Manager.Console.SendMessage(LogLevel.Debug, "Initialisation des peripherique", LogType.Device);

                // On refraichie la liste des peripheriques
                this.DevicesListNAudio?.Clear();
                // The order matters. SearchDefaultDevices fills Manager.Config.DefautInput,
                // DefautOutput and DefautOutputRinging, which SearchDevicesNAudio reads to add the
                // default entries. SetDeviceFullName then swaps the WinMM names for full endpoint
                // names. CheckConnectedDevice compares those full names with the configured
                // devices, so it must come last.
                SearchDefaultDevices();
                // Première recherche des devices grace aux NAudio et remplissage de la membre m_devicesListNAudio
                this.SearchDevicesNAudio();
                // Puis on attribut le nom complet grace au COM multimedia des NAudio
                this.SetDeviceFullName();
                // on set les devicesPjsip id comme le dit le fichier de config
                LoadAndSetPjsipDeviceId();

                // This is false as soon as any of the input, output or ringing devices is missing
                // or not configured, so the banner shows in any of those cases.
                if (Manager.Device.CheckConnectedDevice() == false)
                {
                    this.AlertDeviceDisconnected(true);
                }
                else
                {
                    this.AlertDeviceDisconnected(false);
                }

                if(firstStart == true)
                {
                    // Only the first start pushes the sound device to the SIP engine. Later
                    // rescans only refresh ids and connection flags.
                    Manager.SipEngine.SetSoundDevice();
                }
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Error, e.ToString(), LogType.Device);
            }
        }

        /// <summary>
        /// Methode qui affiche ou pas la div no_device
        /// </summary>
        /// <param name="isVisible"></param>
        public void AlertDeviceDisconnected(bool isVisible)
        {
            // InvokeAsync lets this be called from a non-UI thread without blocking on the UI
            // thread. The change is applied later on the dispatcher.
            MainWindow.m_mainWindow.Dispatcher.InvokeAsync(() => // au lieu de invoke
            {
                MainWindow.m_mainPage.popup_no_device.Visibility = isVisible == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                // The 30-unit top margin makes room for the no-device banner above the call list.
                // Right and bottom margins are the same in both states.
                MainWindow.m_mainPage.listView_calls.Margin = isVisible == true ? new System.Windows.Thickness(0, 30, 155, 4) : new System.Windows.Thickness(0, 0, 155, 4);

                Manager.Console.SendMessage(LogLevel.Debug, "Alert device modal isVisible = " + isVisible, LogType.App);
            });
            return;
        }

        /// <summary>
        /// Mise a jour des ids devices pjsip 
        /// </summary>
        public void LoadAndSetPjsipDeviceId()
        {
            // redispatch dans le thread pjsip
            Manager.SipEngine.DispatchThreadPjsipAsync(() =>
            {
                // m_devicesListPjsip is only written from the PJSIP thread, through this dispatch.
                m_devicesListPjsip = Manager.SipEngine.Wrapper.UpdateDevicesId();
            }, false);

            foreach (var i in this.m_devicesListNAudio)
            {
                System.Console.WriteLine(String.Format("ID={0} Name={1}", i.m_idPjsip, i.m_name));
            }
        }

        /// <summary>
        /// Méthode qui recupere la liste des peripherique de l'ordinateur
        /// </summary>
        public void SearchDevicesNAudio()
        {
            try
            {
                if(m_devicesListNAudio == null)
                {
                    m_devicesListNAudio = new List<DeviceInfo>();
                }
                else
                {
                    m_devicesListNAudio.Clear();
                }
                // Inputs and outputs share one counter starting at 1. With 2 inputs and 3 outputs,
                // inputs get pjsip ids 1–2 and outputs get 3–5.
                int index = 1;
                // Recuperation des périphérique input
                for (int n = 0; n < WaveIn.DeviceCount; n++)
                {
                    try
                    {
                        WaveInCapabilities device = WaveIn.GetCapabilities(n);
                        m_devicesListNAudio.Add(new DeviceInfo { m_idNAudio = n, m_idPjsip = index, m_name = device.ProductName, m_deviceType = DeviceType.INPUT, m_constructorId = device.ProductGuid.ToString() });
                        // A device whose name appears in the default communications endpoint's
                        // friendly name gets a second entry. That entry has the same NAudio and
                        // pjsip ids, is marked m_isDefault and holds the endpoint ID. If
                        // DefautInput is null, the exception is caught per device.
                        if (Manager.Config.DefautInput.FriendlyName.Contains(device.ProductName) == true)
                        {
                            // Add default input device
                            m_devicesListNAudio.Add(new DeviceInfo { m_idNAudio = n, m_idPjsip = index, m_name = "Périphérique de communications par défaut", m_deviceType = DeviceType.INPUT, m_constructorId = Manager.Config.DefautInput.ID, m_isDefault = true});
                        }
                    }
                    catch (Exception e)
                    {
                        new ExceptionDispatcher(e);
                    }
                    // The index advances even when reading capabilities fails, so each input keeps
                    // pjsip id n + 1.
                    index++;
                }

                // Recuperation des périphérique output
                for (int n = 0; n < WaveOut.DeviceCount; n++)
                {
                    try
                    {
                        WaveOutCapabilities device = WaveOut.GetCapabilities(n);
                        if (device.ProductName == null)
                        {
                            // continue skips index++, so an output without a name takes no id and
                            // the outputs after it move down by one.
                            continue;
                        }
                        m_devicesListNAudio.Add(new DeviceInfo { m_idNAudio = n, m_idPjsip = index, m_name = device.ProductName, m_deviceType = DeviceType.OUTPUT, m_constructorId = device.ProductGuid.ToString() });

                        if (Manager.Config.DefautOutput.FriendlyName.Contains(device.ProductName) == true)
                        {
                            m_devicesListNAudio.Add(new DeviceInfo { m_idNAudio = n, m_idPjsip = index, m_name = "Périphérique de communications par défaut", m_deviceType = DeviceType.OUTPUT, m_constructorId = Manager.Config.DefautOutput.ID, m_isDefault = true});
                        }
                        // The same output can get two extra default entries, one for DefautOutput
                        // and one for DefautOutputRinging. SearchDefaultDevices sets both from the
                        // same endpoint.
                        if (Manager.Config.DefautOutputRinging.FriendlyName.Contains(device.ProductName) == true)
                        {
                            m_devicesListNAudio.Add(new DeviceInfo { m_idNAudio = n, m_idPjsip = index, m_name = "Périphérique de communications par défaut", m_deviceType = DeviceType.OUTPUT, m_constructorId = Manager.Config.DefautOutputRinging.ID, m_isDefault = true});
                        }
                    }
                    catch (Exception e)
                    {
                        new ExceptionDispatcher(e);
                    }
                    index++;
                }
            }
            catch (Exception e)
            {
                new ExceptionDispatcher(e);
            }
        }

        /// <summary>
        /// Config defaults are only overwritten when Windows reports a default communications
        /// endpoint; otherwise the previous values stay.
        /// </summary>
        public void SearchDefaultDevices()
        {
            try
            {
                // Setting the default device for output and ringing
                if (deviceEnum.HasDefaultAudioEndpoint(DataFlow.Render, Role.Communications))
                {
                    MMDevice defaultRingingDevice = deviceEnum?.GetDefaultAudioEndpoint(DataFlow.Render, Role.Communications);
                    // Ringing uses the same endpoint as playback; no separate endpoint is queried
                    // for it.
                    Manager.Config.DefautOutput = defaultRingingDevice;
                    Manager.Config.DefautOutputRinging = defaultRingingDevice;
                }
                // Setting the default device for input
                if (deviceEnum.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Communications))
                {
                    Manager.Config.DefautInput = deviceEnum?.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
                }
            }
            catch (Exception e)
            {
                new ExceptionDispatcher(e);
            }
        }

        /// <summary>
        /// Methode permettant de verifier si les périphériques sélectionnés sont bien presents dans le pc
        /// </summary>
        /// <returns></returns>
        public bool CheckConnectedDevice()
        {
            try
            {
                // The method returns true only if all three flags end up true. A device left null
                // in the config counts as missing.
                bool isInputWork = false;
                bool isOutputWork = false;
                bool isRingingWork = false;

                // Check général
                foreach (DeviceInfo d in this.m_devicesListNAudio)
                {
                    // Test si device d'entrée
                    if (Manager.Config.InputDevice != null && d.m_deviceType == DeviceType.INPUT && d.m_name == Manager.Config.InputDevice.m_name)
                    {
                        // Input and output are matched by type and exact full name, and take the
                        // pjsip id from the current scan. When several entries match, the last one
                        // wins.
                        Manager.Config.InputDevice.m_idPjsip = d.m_idPjsip;
                        isInputWork = true;
                    }
                    // Test si device de sortie
                    if (Manager.Config.OutputDevice != null && d.m_deviceType == DeviceType.OUTPUT && d.m_name == Manager.Config.OutputDevice.m_name)
                    {
                        Manager.Config.OutputDevice.m_idPjsip = d.m_idPjsip;
                        isOutputWork = true;
                    }
                }

                // Check du device de sortie de sonnerie
                foreach (DeviceInfo d in this.m_devicesListNAudio)
                {
                    // Test si device de sonnerie
                    if (Manager.Config.RingingDevice != null && d.m_name == Manager.Config.RingingDevice.m_name)
                    {
                        // Ringing is matched by name only, with no type check, and takes the
                        // NAudio id rather than the pjsip id.
                        Manager.Config.RingingDevice.m_idNAudio = d.m_idNAudio;
                        isRingingWork = true;
                    }
                }

                // m_isConnected is rewritten on every check, so a device that comes back is marked
                // connected again.
                if (isInputWork == false)
                {
                    if (Manager.Config.InputDevice != null)
                    {
                        Manager.Config.InputDevice.m_isConnected = false;
                    }
                }
                else
                {
                    if (Manager.Config.InputDevice != null)
                    {
                        Manager.Config.InputDevice.m_isConnected = true;
                    }
                }

                if (isOutputWork == false)
                {
                    if (Manager.Config.OutputDevice != null)
                    {
                        Manager.Config.OutputDevice.m_isConnected = false;
                    }
                }
                else
                {
                    if (Manager.Config.OutputDevice != null)
                    {
                        Manager.Config.OutputDevice.m_isConnected = true;
                    }
                }

                if (isRingingWork == false)
                {
                    if(Manager.Config.RingingDevice != null)
                    {
                        Manager.Config.RingingDevice.m_isConnected = false;
                    }
                }
                else
                {
                    if (Manager.Config.RingingDevice != null)
                    {
                        Manager.Config.RingingDevice.m_isConnected = true;
                    }
                }

                return isInputWork && isOutputWork && isRingingWork;
            }
            catch (Exception e)
            {
                new ExceptionDispatcher(e); return false;
            }
        }

        /// <summary>
        /// Methode permettant d'attribuer un nom au peripherique par default grace au implementation du COM [MULTUMEDIA API]
        /// </summary>
        /// <returns></returns>
        public void SetDeviceFullName()
        {
            try
            {
                List<string> m_deviceNameList = new List<string>();

                // This local enumerator is separate from the field and is used only for this
                // listing, then released.
                MMDeviceEnumerator deviceEnum = new MMDeviceEnumerator();
                Manager.Console.SendMessage(LogLevel.Debug, "La recherche des devices a été lancé avec comme resultat : ", LogType.Device);

                // On récupère les périphériques audio de l'utilisateur a partir du com api multimedia
                // 2eme param => DeviceState.Active = n'affiche que les peripherique activé
                // Enumeration des périphérique entrée
                foreach (MMDevice device in deviceEnum.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                {
                    string n = device?.FriendlyName;
                    if (n != null)
                    {
                        // Each entry packs the friendly name and endpoint ID as "name$id". The
                        // Split below relies on that separator.
                        m_deviceNameList.Add(n + "$" + device.ID);
                    }
                }

                // Enumeration des périphérique sortie
                foreach (MMDevice device in deviceEnum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                {
                    string n = device?.FriendlyName;
                    if (n != null)
                    {
                        m_deviceNameList.Add(n + "$" + device.ID);
                    }
                }
                deviceEnum.Dispose();

                // On recupere le nom complet généré par l'API
                foreach (DeviceInfo d in m_devicesListNAudio)
                {
                    // On recupere le device a partir de la liste de nom complet
                    foreach (string name in m_deviceNameList)
                    {
                        // Every full name that contains the short name overwrites d, so the last
                        // matching endpoint wins.
                        if (name.Contains(d.m_name))
                        {
                            string[] strings = name.Split('$');

                            // After this, d.m_name is the full endpoint name that
                            // CheckConnectedDevice compares with the config, and m_constructorId
                            // is the endpoint ID.
                            d.m_name = strings[0] != null ? strings[0] : "Erreur durant la recuperation du nom";
                            d.m_constructorId = strings[1] != null ? strings[1] : "Error";

                            Manager.Console.SendMessage(LogLevel.Debug, strings[0], LogType.Device);
                        }
                    }
                }
            }
            // Error code pour erreur de driver d'une des cartes son
            catch (Exception e) when (e.HResult == -536870389)
            {
                // This one HResult is logged with its own message instead of going through
                // ExceptionDispatcher.
                Manager.Console.SendMessage(LogLevel.Error, e.ToString() + "\n - Un problème avec vos driver audio est détécté, vous pouvez régler le problème avec l'utilitaire suivant : http://www.wiki-errors.com/download4.php"
                    , LogType.Device);
            }
            catch (Exception e)
            {
                new ExceptionDispatcher(e);
            }
        }

        /// <summary>
        /// Methode permettant de reccuperer un devise par son nom et par sont type, Soit il est dans la liste NAudio
        /// soit il n'est pas a l'intérieur
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public DeviceInfo GetDeviceByNameFromNAudio(string name, DeviceType type)
        {
            // Returns the first entry of the given type whose name contains name. The result is
            // null for a null name or no match. Because this is a substring match, list order
            // decides between similar names.
            if (name == null)
                return null;

            // On recherche le device a partir de la liste des peripheriques des NAudio
            foreach (DeviceInfo d in m_devicesListNAudio)
            {
                if (d.m_name.Contains(name) && d.m_deviceType == type)
                {
                    return d;
                }
            }
            return null; // device non trouvé
        }

        /// <summary>
        /// Quand la source est initialisée
        /// On récupère le handle de la source
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnSourceInitialized(object sender, System.EventArgs e)
        {
            // sender must be the Window that raised SourceInitialized. Its handle exists from that
            // point on, so the hook and the USB registration are set up here.
            HwndSource myHWND = System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper((System.Windows.Window)sender).Handle);
            if (myHWND != null)
            {
                // recupere le handle de la source
                IntPtr hwnd = myHWND.Handle;
                // Ajout du hook
                myHWND.AddHook(new HwndSourceHook(HwndHandler));
                // initialise les notifications des peripheriques usb
                UsbNotification.RegisterUsbDeviceNotification(hwnd);
            }
        }
        /// <summary>
        /// recupere les message windows et les parses pour envoyer un evenement de capturage
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="msg"></param>
        /// <param name="wparam"></param>
        /// <param name="lparam"></param>
        /// <param name="handled"></param>
        /// <returns></returns>
        private IntPtr HwndHandler(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            if (msg == 0x219) // Windows Notification Message => WM_DEVICECHANGE
            {
                int parameterValue = (int)wparam;

                // WM_DEVICECHANGE gives no device identity here, so the event args carry a null
                // device.
                if (parameterValue == 0x008000/*DBT_DEVICEARRIVAL*/)
                {
                    // Event => un peripherique USB connecté, on ne sait pas lequel
                    RaiseUsbDeviceChanged(new UsbChangeEventArgs(null, UsbConnected.Active));
                }
                else if (parameterValue == 0x008004/*DBT_DEVICEREMOVECOMPLETE*/)
                {
                    // Event => un peripherique USB déconnecté, on ne sait pas lequel
                    RaiseUsbDeviceChanged(new UsbChangeEventArgs(null, UsbConnected.Disabled | UsbConnected.NotPresent));
                }
            }

            // handled stays false, so the window procedure and other hooks still receive every
            // message.
            handled = false;
            return IntPtr.Zero;
        }

        /// <summary>
        /// Eventhandler qui se déclenche lors de l'appel event USB
        /// </summary>
        public event EventHandler<UsbChangeEventArgs> OnUsbDeviceChanged;

        /// <summary>
        /// Méthode qui raises l'event USB
        /// </summary>
        /// <param name="e"></param>
        public void RaiseUsbDeviceChanged(UsbChangeEventArgs e)
        {
            OnUsbDeviceChanged?.Invoke(this, e);
        }

        private MMDeviceEnumerator deviceEnum;                     // Enumerator for audio endpoint devices.
        private NotificationClientImplementation notificationClient;   // Object that implements IMMNotificationClient.
        private IMMNotificationClient notifyClient;           // COM aggregate of notificationClient.

        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Only the NAudio list is released. m_devicesListPjsip is kept.
                    this.m_devicesListNAudio = null;
                }

                // on libere les structure de la com
                deviceEnum.UnregisterEndpointNotificationCallback(notifyClient);
                // The callback is unregistered before the enumerator is disposed, because
                // unregistering goes through this enumerator.
                deviceEnum.Dispose();
                this.IsInitialized = false;
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
