/*
 * A settings page that shows the configured audio devices, volumes, ringing file and window
 * options, and writes the user's edits back into Manager.Config. On Loaded it refreshes the device
 * list, fills the three device combo boxes, then queues LoadConfig and starts RenderVolume, a
 * UI-thread loop that shows live peak levels for the endpoints that UpdateDeviceRenderVolume
 * picks. Change handlers call UnlockSaveAndCancel once m_isLoaded is true, so that Save and Cancel
 * become enabled. Edits wait in the controls and in the m_inVol, m_outVol, m_outRingVol and
 * m_ringingFileUri fields until SaveParam copies them into the config, rebinds the meters and the
 * SIP engine, and calls Manager.SetConfig. Cancel reloads the controls from the config. Two test
 * buttons play a WAV on the output or ringing device, and only one test plays at a time.
 */
using System;
using System.CodeDom;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Linq.Expressions;
using System.Reflection;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using DorleLia.Constantes;
using DorleLia.Exceptions;
using DorleLia.Managers;

namespace DorleLia.Pages
{
    /// <summary>
    /// Interaction logic for ParamPage.xaml
    /// </summary>
    public partial class ParamPage : Page
    {
        /// <summary>
        /// Gates every change handler. It stays false while LoadConfig fills the controls, so those
        /// programmatic changes do not enable Save and Cancel. The Loaded callback sets it to true
        /// only after LoadConfig has run.
        /// </summary>
        private bool m_isLoaded = false;
        /// <summary>
        /// The application's main window, cast once in the constructor. SaveParam sets its Topmost
        /// directly, so that option takes effect when saved.
        /// </summary>
        private readonly MainWindow m_mainWindow;
        /// <summary>
        /// The capture endpoint whose peak meter drives progressBar_mic. UpdateDeviceRenderVolume
        /// picks it, and it keeps its last value when a later lookup finds nothing.
        /// </summary>
        private MMDevice m_inDeviceRender;
        /// <summary>
        /// These three flags are set by UpdateDeviceRenderVolume only when it assigns an endpoint
        /// in its current pass. While a flag is false, RenderVolume shows 0 on that meter, whatever
        /// the matching device field still holds.
        /// </summary>
        private bool m_inOk;
        private bool m_outOk;
        private bool m_outRingOk;
        /// <summary>
        /// Pending volumes as fractions from 0 to 1, written by the slider handlers, so a slider at
        /// 75 stores 0.75f. SaveParam copies them into the config unchanged.
        /// </summary>
        private float? m_inVol;
        private float? m_outVol;
        private float? m_outRingVol;
        private MMDevice m_outDeviceRender;
        private MMDevice m_outRingingDeviceRender;
        /// <summary>
        /// True while a test sound is playing. Both test buttons return at once while it is set,
        /// and the PlaybackStopped handler clears it.
        /// </summary>
        private bool m_testSound;
        /// <summary>
        /// Set by UnlockSaveAndCancel(true) and cleared by SaveParam. A cancelled file dialog only
        /// disables the buttons when this is false, so earlier unsaved edits keep Save enabled.
        /// </summary>
        private bool m_configModified = false;
        /// <summary>
        /// A ringing file chosen but not yet saved; Save writes it to the config, Cancel drops it.
        /// </summary>
        private string m_ringingFileUri;
        /// <summary>
        /// While true, UnlockSaveAndCancel forces both buttons to disabled. ParamPage_Loaded sets
        /// it before ShowDevices and clears it after LoadConfig, which covers the selection changes
        /// raised while the lists are rebuilt.
        /// </summary>
        public bool m_byPassLockedBtn = false;

        /// <summary>
        /// Takes the main window, hooks Loaded and the three device combo events. Any failure is
        /// only logged, so the page can exist with some handlers not attached.
        /// </summary>
        public ParamPage()
        {
          try
            {
                InitializeComponent();
                m_mainWindow = (MainWindow) Application.Current.MainWindow;
                Loaded += ParamPage_Loaded;
                comboBox_input.SelectionChanged += ComboBox_input_SelectionChanged;
                comboBox_output.SelectionChanged += ComboBox_output_SelectionChanged;
                comboBox_ringing.SelectionChanged += ComboBox_ringing_SelectionChanged;
            }
            catch (Exception exception)
            {
                Manager.Console.SendMessage(LogLevel.Error, exception.ToString(), LogType.App);
            }
        }

        /// <summary>
        /// Show the parameter on the paramater page
        /// </summary>
        private void LoadConfig()
        {
            // Pushes each config value into its control. The null-conditional chains let the page
            // show defaults when Manager.Config or one of its devices is null.
            try
            {
                Manager.Console.SendMessage(LogLevel.Debug, "Chargement des parametre pour l'affichage", LogType.Config);
                // Drops any ringing file picked but not saved, so Cancel (which calls this method)
                // discards the pending choice.
                m_ringingFileUri = null;

                // Items hold display strings, so a configured name is selected only when that
                // exact string is in the list. ShowDevices applies the "Wave mapper" to "Mixage
                // stereo" mapping that is not applied here.
                comboBox_input.SelectedItem = Manager.Config?.InputDevice?.m_name;
                comboBox_output.SelectedItem = Manager.Config?.OutputDevice?.m_name;
                comboBox_ringing.SelectedItem = Manager.Config?.RingingDevice?.m_name;

                if(Manager.Config?.RingingFileUri != null)
                    button_select_file.Content = Manager.Config.RingingFileUri.Split('\\')[Manager.Config.RingingFileUri.Split('\\').Length - 1];
                else
                    button_select_file.SetResourceReference(TextBlock.TextProperty, "select_a_file");
              
                checkBox_top_most.IsChecked = Manager.Config?.TopMost;
                // Comparing with true turns a null config or a null setting into an unchecked box.
                checkBox_startWithWindows.IsChecked = Manager.Config?.AutoStartWindows == true;
                checkBox_startMinimized.IsChecked = Manager.Config?.StartMinimized == true;
                // The config stores volumes as fractions from 0 to 1, and the sliders run from 0
                // to 100. For example 0.4 shows as 40. A null config or value falls back to 100
                // for input and output and 25 for ringing. When the value changes, the slider
                // handler also writes the matching pending field.
                slider_inputAudio.Value = Manager.Config?.InputVolume * 100 ?? 100;
                slider_outputAudio.Value = Manager.Config?.OutputVolume * 100 ?? 100;
                slider_outputRinging.Value = Manager.Config?.OutputRingingVolume * 100 ?? 25;
                checkBox_use_personal_ringing.IsChecked = Manager.Config?.UsePersonalRinging == true;
                // Both popup combos are indexed by the enum's integer value, so item order in the
                // XAML must match the enum order.
                combobox_popup_type.SelectedIndex = (int) Manager.Config?.PopupType;
                combobox_popup_size.SelectedIndex = (int) Manager.Config?.PopupSize;
                // Sets the ring-during-call index from the enum's integer value. Zero maps to
                // index 0 and any other value maps to its own number.
                if(Manager.Config != null)
                    combobox_ringDuringCall.SelectedIndex = Manager.Config?.RingingDuringCallType == 0 ? 0 : (int)Manager.Config?.RingingDuringCallType;
            }
            catch (Exception exception)
            {
                Manager.Console.SendMessage(LogLevel.Error, "Error during the loading of param page : " + exception.ToString(), LogType.App);
            }
        }

        public static bool m_RenderVolumeRun = true;
        /// <summary>
        /// Polls the three endpoint peak meters on the UI thread and maps each 0..1 peak onto the
        /// 0..100 progress bars. A peak of 0.374 shows as 37. The loop yields for about 10 ms per
        /// pass and ends only when the static m_RenderVolumeRun is cleared. Because that flag is
        /// static, one flag controls every ParamPage instance. Any exception ends the loop and is
        /// logged.
        /// </summary>
        private async void RenderVolume()
        {
            try
            {
                // Resolves the three endpoints from the current config before polling starts, so
                // the meters follow the saved device choice.
                UpdateDeviceRenderVolume();
                while (m_RenderVolumeRun)
                {
                    // When the flag is set but the endpoint has no meter object, the bar keeps its
                    // previous value instead of dropping to 0.
                    if (m_inOk)
                    {
                        if (m_inDeviceRender?.AudioMeterInformation != null)
                            progressBar_mic.Value = Math.Round(m_inDeviceRender.AudioMeterInformation.MasterPeakValue * 100);
                    }
                    else
                        progressBar_mic.Value = 0;

                    if (m_outOk)
                    {
                        if (m_outDeviceRender?.AudioMeterInformation != null)
                            progressBar_audio.Value = Math.Round(m_outDeviceRender.AudioMeterInformation.MasterPeakValue * 100);
                    }
                    else
                        progressBar_audio.Value = 0;

                    if (m_outRingOk)
                    {
                        if (m_outRingingDeviceRender?.AudioMeterInformation != null)
                            progressBar_audioRinging.Value = Math.Round(m_outRingingDeviceRender.AudioMeterInformation.MasterPeakValue * 100);
                    }
                    else
                        progressBar_audioRinging.Value = 0;
                    // Awaiting returns control to the dispatcher. The loop then resumes on the UI
                    // thread, which lets it write to the progress bars without marshalling.
                    await Task.Delay(10);
                }
                // Keeps the three endpoint objects reachable until the loop has ended.
                GC.KeepAlive(m_inDeviceRender);
                GC.KeepAlive(m_outDeviceRender);
                GC.KeepAlive(m_outRingingDeviceRender);
            }
            catch (Exception exception)
            {
                Manager.Console.SendMessage(LogLevel.Error, "The level meters stopped : " + exception, LogType.Device);
            }
        }

        /// <summary>
        /// Display the devices from NAudio.
        /// </summary>
        public void ShowDevices()
        {
            try
            {
                // Runs synchronously on the UI thread, so callers on other threads can use this
                // method. It returns only after the lists are rebuilt.
                Dispatcher.Invoke(() =>
                {
                    Manager.Console.SendMessage(LogLevel.Debug, "Load device in combobox", LogType.Device);
                    // All three lists are cleared first, so repeated calls rebuild them and do not
                    // append to them.
                    comboBox_input.Items.Clear();
                    comboBox_output.Items.Clear();
                    comboBox_ringing.Items.Clear();
                    //Auto loading devices from device class
                    foreach (var item in Manager.Device.DevicesListNAudio)
                    {
                        // The "Wave mapper" device is listed as "Mixage stereo". SaveParam maps
                        // that label back to the device name before looking the device up.
                        string displayName = item.m_name == "Wave mapper" ? "Mixage stereo" : item.m_name;
                        if (item.m_deviceType == DeviceType.INPUT)
                            if (!comboBox_input.Items.Contains(item.m_name))
                                comboBox_input.Items.Add(displayName);
                        // Output devices fill both the output list and the ringing list, so any
                        // playback device can be chosen for ringing.
                        if (item.m_deviceType == DeviceType.OUTPUT)
                            if (!comboBox_output.Items.Contains(item.m_name))
                                comboBox_output.Items.Add(displayName);
                        if (item.m_deviceType == DeviceType.OUTPUT)
                            if (!comboBox_ringing.Items.Contains(item.m_name))
                                comboBox_ringing.Items.Add(displayName);

                    }

                    // Selects the configured devices again with the same display mapping, so the
                    // selection matches the strings just added.
                    if (Manager.Config?.InputDevice?.m_name != null)
                        comboBox_input.SelectedItem = Manager.Config?.InputDevice.m_name == "Wave mapper" ? "Mixage stereo" : Manager.Config?.InputDevice.m_name;

                    if (Manager.Config?.OutputDevice?.m_name != null)
                        comboBox_output.SelectedItem = Manager.Config?.OutputDevice.m_name == "Wave mapper" ? "Mixage stereo" : Manager.Config?.OutputDevice.m_name;

                    if (Manager.Config?.RingingDevice?.m_name != null)
                        comboBox_ringing.SelectedItem = Manager.Config?.RingingDevice.m_name == "Wave mapper" ? "Mixage stereo" : Manager.Config?.RingingDevice.m_name;

                });
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Error, "Erreur lors de l'affichage des device dans les comboBox : " + e, LogType.App);
            }
        }

        /// <summary>
        /// Update the renderDevice which send the data to generate sound
        /// </summary>
        private void UpdateDeviceRenderVolume()
        {
            try
            {
                Manager.Console.SendMessage(LogLevel.Debug, "UpdateDeviceForRenderer()", LogType.App);
                // All flags are reset first, so a device that is no longer active leaves its meter
                // at 0 rather than showing a stale endpoint.
                m_inOk = false;
                m_outOk = false;
                m_outRingOk = false;
                MMDeviceEnumerator d = new MMDeviceEnumerator();
                // Only active capture endpoints from Windows Core Audio are considered for the
                // microphone meter.
                MMDeviceCollection deviceCollection = d.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
                foreach (var dev in deviceCollection)
                {
                    // For a device flagged as default, any endpoint whose friendly name contains
                    // the config's default-input friendly name is taken. When several match, the
                    // last one wins.
                    if (Manager.Config.InputDevice != null && Manager.Config.InputDevice.m_isDefault)
                    {
                        if (dev.FriendlyName.Contains(Manager.Config?.DefautInput.FriendlyName))
                        {
                            m_inDeviceRender = dev;
                            m_inOk = true;
                        }
                    }
                    else if (Manager.Config?.InputDevice != null)
                    {
                        if (Manager.Config?.InputDevice.m_name != null)
                        {
                            if (!dev.FriendlyName.Contains(Manager.Config?.InputDevice.m_name) && m_inOk) continue;
                        }

                        m_inDeviceRender = dev;
                        m_inOk = true;
                    }
                }

                // Active render endpoints are used for the output meter with the same matching
                // rules as the input.
                deviceCollection = d.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
                foreach (var dev in deviceCollection)
                {
                    if (Manager.Config.OutputDevice != null && Manager.Config.OutputDevice.m_isDefault)
                    {
                        if (dev.FriendlyName.Contains(Manager.Config?.DefautOutput.FriendlyName))
                        {
                            m_outDeviceRender = dev;
                            m_outOk = true;
                        }
                    }
                    else if (Manager.Config?.OutputDevice != null)
                    {
                        if (Manager.Config?.OutputDevice.m_name != null)
                        {
                            if (!dev.FriendlyName.Contains(Manager.Config?.OutputDevice.m_name) && m_outOk) continue;
                        }
                        m_outDeviceRender = dev;
                        m_outOk = true;
                    }

                    
                }
                // The ringing device is searched in the same render collection enumerated for the
                // output, using the same first-then-match rules.
                foreach (var dev in deviceCollection)
                {
                    if (Manager.Config.RingingDevice != null && Manager.Config.RingingDevice.m_isDefault)
                    {
                        if (dev.FriendlyName.Contains(Manager.Config?.DefautOutputRinging.FriendlyName))
                        {
                            m_outRingingDeviceRender = dev;
                            m_outRingOk = true;
                        }
                    }
                    else if (Manager.Config?.RingingDevice != null)
                    {
                        if (Manager.Config?.RingingDevice.m_name != null)
                        {
                            if (!dev.FriendlyName.Contains(Manager.Config?.RingingDevice.m_name) && m_outRingOk) continue;
                        }
                        m_outRingingDeviceRender = dev;
                        m_outRingOk = true;
                    }
                }

                // If any of the three devices is still null, reading FriendlyName throws and the
                // catch below logs it. The remaining log lines are skipped, but the assignments
                // made above are kept.
                Manager.Console.SendMessage(LogLevel.Info, "Rendered devices - output=" + m_outDeviceRender.FriendlyName, LogType.App);
                Manager.Console.SendMessage(LogLevel.Info, "Rendered devices - input=" + m_inDeviceRender.FriendlyName, LogType.App);
                Manager.Console.SendMessage(LogLevel.Info, "Rendered devices - ringing=" + m_outRingingDeviceRender.FriendlyName, LogType.App);
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Error, e.ToString(), LogType.App);
            }
        }

        private void UnlockSaveAndCancel(bool isEnabled = true)
        {
            // Only a true argument marks the config as modified. Passing false changes the buttons
            // but leaves m_configModified alone.
            if (isEnabled) m_configModified = true;
            // During loading the bypass wins over the argument, and both buttons stay disabled.
            if (m_byPassLockedBtn)
            {
                button_save.IsEnabled = false;
                button_cancel.IsEnabled = false;
                return;
            }
            button_save.IsEnabled = isEnabled;
            button_cancel.IsEnabled = isEnabled;
        }

        /// <summary>
        /// Save the modification of devices or other parameter.
        /// </summary>
        public void SaveParam()
        {
            try
            {
                // The buttons are disabled and the modified flag is cleared before any config
                // write. If a later step throws, they stay that way.
                m_configModified = false;
                UnlockSaveAndCancel(false);
                Manager.Config.UsePersonalRinging = checkBox_use_personal_ringing.IsChecked == true;
                // The saved ringing path changes only when a new file was picked since the last
                // load.
                if (m_ringingFileUri != null) Manager.Config.RingingFileUri = m_ringingFileUri;
                Manager.Config.RingingDuringCallType = (RingDuringCallType) combobox_ringDuringCall.SelectedIndex;
                // Maps the display label back to the real device name. With no selection the name
                // is null, and the else branch runs.
                string deviceName = (string)comboBox_ringing?.SelectedItem == "Mixage stereo" ? "Wave mapper" : (string)comboBox_ringing?.SelectedItem;
                if (!string.IsNullOrEmpty(deviceName))
                {
                    // The device is found by name among the NAudio output devices. A null result
                    // leaves the config device null, and it is not marked connected.
                    Manager.Config.RingingDevice = Manager.Device.GetDeviceByNameFromNAudio(deviceName, DeviceType.OUTPUT);
                    if(Manager.Config.RingingDevice != null) Manager.Config.RingingDevice.m_isConnected = true;
                    Manager.Console.SendMessage(LogLevel.Info, "Le peripherique : " + Manager.Device?.GetDeviceByNameFromNAudio(deviceName, DeviceType.OUTPUT)?.m_name + " est selectionné pour la sonnerie", LogType.Config);
                }
                else
                {
                    // With no selection, the config still gets a DeviceInfo marked disconnected.
                    // An empty one is created if none exists.
                    if (Manager.Config.RingingDevice == null)
                        Manager.Config.RingingDevice = new DeviceInfo
                        {
                            m_isConnected = false
                        };
                    else Manager.Config.RingingDevice.m_isConnected = false;
                }

                // The output device follows the same lookup and disconnected fallback as the
                // ringing device.
                deviceName = (string)comboBox_output?.SelectedItem == "Mixage stereo" ? "Wave mapper" : (string)comboBox_output?.SelectedItem;
                if (!string.IsNullOrEmpty(deviceName))
                {
                    Manager.Config.OutputDevice = Manager.Device.GetDeviceByNameFromNAudio(deviceName, DeviceType.OUTPUT);
                    if (Manager.Config.OutputDevice != null) Manager.Config.OutputDevice.m_isConnected = true;
                    Manager.Console.SendMessage(LogLevel.Info, "Le peripherique : " + Manager.Device?.GetDeviceByNameFromNAudio(deviceName, DeviceType.OUTPUT)?.m_name + " est selectionné pour le son", LogType.Config);
                }
                else
                {
                    if (Manager.Config.OutputDevice == null)
                        Manager.Config.OutputDevice = new DeviceInfo
                        {
                            m_isConnected = false,
                        };
                    else Manager.Config.OutputDevice.m_isConnected = false;
                }

                // The input device does the same, but looks among NAudio input devices.
                deviceName =(string) comboBox_input?.SelectedItem == "Mixage stereo" ? "Wave mapper" : (string)comboBox_input?.SelectedItem;
                if (!string.IsNullOrEmpty(deviceName))
                {
                    Manager.Config.InputDevice = Manager.Device.GetDeviceByNameFromNAudio(deviceName, DeviceType.INPUT);
                    if(Manager.Config.InputDevice != null) Manager.Config.InputDevice.m_isConnected = true;
                    Manager.Console.SendMessage(LogLevel.Info, "Le peripherique : " + Manager.Device?.GetDeviceByNameFromNAudio(deviceName, DeviceType.INPUT)?.m_name + " est selectionné pour le micro", LogType.Config);
                }
                else
                {
                    if (Manager.Config?.InputDevice == null)
                        Manager.Config.InputDevice = new DeviceInfo
                        {
                            m_isConnected = false
                        };
                    else Manager.Config.InputDevice.m_isConnected = false;
                }

                try
                {
                    // Opens the current user's Run key for writing. When the box is checked, it
                    // stores the executing assembly's path there, which starts the application at
                    // logon. Otherwise it deletes that value, and the false argument means a
                    // missing value does not throw.
                    using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                        if (checkBox_startWithWindows.IsChecked != null && (bool) checkBox_startWithWindows.IsChecked)
                            rk?.SetValue("Dorrivel Softphone", Assembly.GetExecutingAssembly().Location);
                        else
                            rk?.DeleteValue("Dorrivel Softphone", false);
                }
                catch (Exception exception)
                {
                    // A registry failure is logged and the rest of the save continues.
                    Manager.Console.SendMessage(LogLevel.Error, "Vous n'avez pas les droit administrateur pour accéder au registre et mettre l'application en demarage automatique avec windows." + exception, LogType.App);
                }

                Manager.Config.AutoStartWindows = checkBox_startWithWindows.IsChecked;
                Manager.Config.StartMinimized = checkBox_startMinimized.IsChecked;
                // The pending fractional volumes set by the sliders are stored as they are.
                Manager.Config.InputVolume = m_inVol;
                Manager.Config.OutputVolume = m_outVol;
                Manager.Config.OutputRingingVolume = m_outRingVol;
                Manager.Config.PopupType = (PopupType)combobox_popup_type.SelectedIndex;
                Manager.Config.PopupSize = (PopupSize)combobox_popup_size.SelectedIndex;
                // The top-most choice applies to the main window at once, as well as to the
                // config.
                Manager.Config.TopMost = m_mainWindow.Topmost = checkBox_top_most.IsChecked.Value;
                
                // Rebinds the level meters to the devices just saved.
                UpdateDeviceRenderVolume();

                Manager.SipEngine.SetSoundDevice();
                // Raises or clears the disconnected-device alert, depending on whether the device
                // manager still finds the configured devices connected.
                if (!Manager.Device.CheckConnectedDevice()) Manager.Device.AlertDeviceDisconnected(true);
                else Manager.Device.AlertDeviceDisconnected(false);

                // Persists the config last, after every field above has been set.
                Manager.SetConfig(Manager.Config);
            }
            catch (Exception exception)
            {
                // Any failure in the save goes to ExceptionDispatcher instead of the console log.
                new ExceptionDispatcher(exception);
            }
        }

        private void Label_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking the label toggles the checkbox. That fires its checked handlers, which
            // unlock Save once the page is loaded.
            checkBox_top_most.IsChecked = !checkBox_top_most.IsChecked;
        }

        private void ParamPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Turns change tracking off and shows the splash while devices are refreshed and
            // listed.
            m_isLoaded = false;
            splashLoad.Visibility = Visibility.Visible;
            Manager.Console.SendMessage(LogLevel.Debug, "Parameter page loaded", LogType.App);
            // Refreshes the device manager's list before ShowDevices reads DevicesListNAudio.
            Manager.Device.SearchDevices(false);
            m_byPassLockedBtn = true;
            ShowDevices();
            // Queued after the combo population, so LoadConfig sets selections on filled lists.
            // The tracking and bypass flags change only after it, so its programmatic changes do
            // not unlock Save.
            Dispatcher.InvokeAsync(() =>
            {
                LoadConfig();
                m_byPassLockedBtn = false;
                m_isLoaded = true;
                // Re-arms the static meter flag before starting a new polling loop.
                m_RenderVolumeRun = true;

                splashLoad.Visibility = Visibility.Collapsed;
                RenderVolume();
            });
        }

        /// <summary>
        /// send sound on ouput
        /// </summary>
        private void Button_playtest_OnClick(object sender, RoutedEventArgs e)
        {
            WaveFileReader wavFile = null;
            WaveOutEvent wavOut = null;
            try
            {
                // Only one test plays at a time, across both test buttons.
                if (m_testSound) return;
                if (Manager.Config?.OutputDevice == null)
                {
                    Manager.Console.SendMessage(LogLevel.Error, "No sound device selected", LogType.App);
                }

                // Starts with the built-in ringing sound. With personal ringing enabled it uses
                // the unsaved pick first, then the saved path.
                string uri = FileUri.RINGING_SOUND;
                                
                Manager.Console.SendMessage(LogLevel.Info, "Test audio on device : " + Manager.Config?.OutputDevice?.m_name, LogType.App);
                if (Manager.Config.UsePersonalRinging != null && (bool)Manager.Config.UsePersonalRinging)
                    uri = m_ringingFileUri ?? Manager.Config?.RingingFileUri;

                // A null or missing path fails this check, shows a message box and stops before
                // any audio object is created.
                if (!File.Exists(uri))
                {
                    Manager.Console.SendMessage(LogLevel.Info, "Bad ringing file path !", LogType.App);
                    MessageBox.Show("Adresse du fichier de sonnerie incorrect.");
                    return;
                }

                // Plays through WaveOutEvent on the configured output device number. Without one
                // it uses -1, which NAudio treats as the default wave mapper device.
                wavFile = new WaveFileReader(uri);
                wavOut = new WaveOutEvent
                {
                    DeviceNumber = Manager.Config?.OutputDevice?.m_idNAudio ?? -1,
                };
                // When playback ends, this handler re-enables both buttons, clears the test flag
                // and disposes both the player and the reader.
                wavOut.PlaybackStopped += (a, b) =>
                {
                    m_testSound = false;
                    button_playtest.IsEnabled = true;
                    button_playtestRing.IsEnabled = true;
                    wavOut.Dispose();
                    wavFile.Dispose();
                };
                // Samples pass through a volume stage. Its gain is the saved output volume, or 0.5
                // when that is null.
                VolumeSampleProvider volumeProvider = new VolumeSampleProvider(wavFile.ToSampleProvider());
                wavOut.Init(volumeProvider);
                if( Manager.Config != null) volumeProvider.Volume = Manager.Config?.OutputVolume ?? 0.5f;
                wavOut.Play();
                button_playtest.IsEnabled = false;
                button_playtestRing.IsEnabled = false;
                m_testSound = true;

            }
            catch (Exception exception)
            {
                Manager.Console.SendMessage(LogLevel.Error, exception.Source, LogType.App);
                wavOut?.Dispose();
                wavFile?.Dispose();
            }
        }

        private void Button_playtestRing_OnClick(object sender, RoutedEventArgs e)
        {
            WaveFileReader wavFile = null;
            WaveOut wavOut = null;
            try
            {
                if (m_testSound) return;
                // Without a ringing device no playback is attempted.
                if (Manager.Config?.RingingDevice == null)
                {
                    Manager.Console.SendMessage(LogLevel.Error, "No sound device selected", LogType.App);
                    return;
                }

                string uri = FileUri.RINGING_SOUND;

                Manager.Console.SendMessage(LogLevel.Info, "Test audio on device : " + Manager.Config?.RingingDevice?.m_name, LogType.App);
                if (Manager.Config.UsePersonalRinging != null && (bool)Manager.Config.UsePersonalRinging)
                    uri = m_ringingFileUri ?? Manager.Config?.RingingFileUri;
                if (!File.Exists(uri))
                {
                    Manager.Console.SendMessage(LogLevel.Info, "Bad ringing file path !", LogType.App);
                    MessageBox.Show("Adresse du fichier de sonnerie incorrect.");
                    return;
                }

                wavFile = new WaveFileReader(uri);
                // The ringing test uses WaveOut on the ringing device number, with -1 as the
                // default.
                wavOut = new WaveOut
                {
                    DeviceNumber = Manager.Config?.RingingDevice?.m_idNAudio ?? -1
                };
                wavOut.PlaybackStopped += (a, b) =>
                {
                    m_testSound = false;
                    button_playtest.IsEnabled = true;
                    button_playtestRing.IsEnabled = true;
                    wavOut.Dispose();
                    wavFile.Dispose();
                };
                VolumeSampleProvider volumeProvider = new VolumeSampleProvider(wavFile.ToSampleProvider());
                // The gain comes from the saved ringing volume, falling back to 0.5. It is set
                // before Init, so playback starts at that level.
                if (Manager.Config != null) volumeProvider.Volume = Manager.Config?.OutputRingingVolume ?? 0.5f;
                wavOut.Init(volumeProvider);
                wavOut.Play();
                button_playtest.IsEnabled = false;
                button_playtestRing.IsEnabled = false;
                m_testSound = true;
            }
            catch (Exception exception)
            {
                // Only the stack trace is logged before both audio objects are disposed.
                Manager.Console.SendMessage(LogLevel.Error, exception.StackTrace, LogType.App);
                wavOut?.Dispose();
                wavFile?.Dispose();
            }
        }

        private void ComboBox_ringing_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes enable Save only after loading. During the rebuild in ShowDevices,
            // m_isLoaded is false.
            if(m_isLoaded)
                UnlockSaveAndCancel();
        }

        private void ComboBox_output_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_isLoaded)
                UnlockSaveAndCancel();
        }

        private void ComboBox_input_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_isLoaded)
                UnlockSaveAndCancel();
        }

        private void checkBox_use_personal_ringing_Unchecked(object sender, RoutedEventArgs e)
        {
            // The log shows the resulting state, with a null check state shown as false.
            Manager.Console.SendMessage(LogLevel.Debug, "Custom ringing : " + (checkBox_use_personal_ringing.IsChecked != null && (bool)checkBox_use_personal_ringing.IsChecked).ToString(), LogType.App);
            if (m_isLoaded)
                UnlockSaveAndCancel();
        }

        private void checkBox_use_sennheiser_dwpro_check(object sender, RoutedEventArgs e)
        {
            if (m_isLoaded)
                UnlockSaveAndCancel();
        }

        private void Combobox_ringDuringCall_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Logs the selected value and enables Save once the page is loaded.
            Manager.Console.SendMessage(LogLevel.Info, "Ringing during call : " + combobox_ringDuringCall.SelectedValue, LogType.App);
            if (m_isLoaded)
                UnlockSaveAndCancel();
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            // The file dialog needs the UI (STA) thread, so it is queued on the dispatcher and
            // shown once this click handler has returned.
            Dispatcher.InvokeAsync(() =>
            {
                // The dialog accepts only .wav files, which matches the WaveFileReader used by the
                // test buttons.
                OpenFileDialog dlg = new OpenFileDialog
                {
                    DefaultExt = ".wav",
                    Filter = "WAV Files (*.wav)|*.wav"
                };

                if (dlg.ShowDialog() == true)
                {
                    Dispatcher.Invoke(() =>
                    {
                        // The button shows only the last path segment, using the same split as
                        // LoadConfig.
                        string fileName = dlg.FileName.Split('\\')[dlg.FileName.Split('\\').Length - 1];
                        button_select_file.Content = fileName;
                        // The chosen path reaches Manager.Config only when Save is pressed.
                        m_ringingFileUri = dlg.FileName;
                        Manager.Console.SendMessage(LogLevel.Debug, "A new ringing tone has been selected : " + dlg.FileName, LogType.App);
                        if (dlg.FileName == m_ringingFileUri)
                            UnlockSaveAndCancel();
                    });
                }
                else
                {

                    // When the dialog is cancelled and nothing was modified, the buttons are
                    // disabled again.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if(!m_configModified) UnlockSaveAndCancel(false);
                    });
                }
            });
        }

        private void checkBox_autoStartWindows(object sender, RoutedEventArgs e)
        {
            // The log shows the resulting state, with a null check state shown as false. The
            // registry is updated only in SaveParam.
            Manager.Console.SendMessage(LogLevel.Debug, "Start with windows : " + (checkBox_startWithWindows.IsChecked != null && (bool)checkBox_startWithWindows.IsChecked).ToString(), LogType.App);
            if (m_isLoaded)
                UnlockSaveAndCancel();
        }

        private void checkBox_top_most_Unchecked(object sender, RoutedEventArgs e)
        {
            // The window's Topmost changes only on save. This handler logs and unlocks.
            Manager.Console.SendMessage(LogLevel.Info, "First plane : " + (checkBox_top_most.IsChecked != null && (bool)checkBox_top_most.IsChecked).ToString(), LogType.App);
            if (m_isLoaded)
                UnlockSaveAndCancel();
        }

        private void checkBox_startMinimized_Unchecked(object sender, RoutedEventArgs e)
        {
            Manager.Console.SendMessage(LogLevel.Info, "Start minimized : " + (checkBox_startMinimized.IsChecked != null && (bool)checkBox_startMinimized.IsChecked).ToString(), LogType.App);
            if (m_isLoaded)
                UnlockSaveAndCancel();
        }

        private void button_Click_1(object sender, RoutedEventArgs e)
        {
        }

        private void slider_InputAudio(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Stores the slider value as a fraction, so 75 becomes 0.75f. Setting Value in
            // LoadConfig also runs this handler.
            m_inVol = (float)e.NewValue / 100;
            if (m_isLoaded)
                UnlockSaveAndCancel();
        }

        private void slider_OutputAudio(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Output volume as a fraction, used by SaveParam and, after saving, by the output
            // test.
            m_outVol = (float)e.NewValue / 100;
            if (m_isLoaded)
                UnlockSaveAndCancel();
        }

        private void slider_OutputRinging(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Ringing volume as a fraction, which becomes the ringing test's gain after a save.
            m_outRingVol = (float)e.NewValue / 100;
            if (m_isLoaded)
                UnlockSaveAndCancel();
        }

        private void Button_save_OnClick(object sender, RoutedEventArgs e)
        {
            // Save writes every pending control value at once. The individual handlers only enable
            // this button.
            SaveParam();
        }

        private void Button_cancel_OnClick(object sender, RoutedEventArgs e)
        {
            //Reset changes made
            LoadConfig();
            // LoadConfig runs while m_isLoaded is true, so the changes it makes re-enable the
            // buttons. This call disables them again.
            UnlockSaveAndCancel(false);
        }

        private void Label_MouseUp_1(object sender, MouseButtonEventArgs e)
        {
            // Toggles the start-minimized box through its label.
            checkBox_startMinimized.IsChecked = !checkBox_startMinimized.IsChecked;
        }

        private void Label_MouseUp_2(object sender, MouseButtonEventArgs e)
        {
        }

        private void Label_MouseUp_3(object sender, MouseButtonEventArgs e)
        {
            // Toggles the start-with-Windows box. The Run key changes only on save.
            checkBox_startWithWindows.IsChecked = !checkBox_startWithWindows.IsChecked;
        }

        private void Label_MouseUp_4(object sender, MouseButtonEventArgs e)
        {
            // Toggles personal ringing. The test buttons read the saved config flag, so this
            // choice affects them only after saving.
            checkBox_use_personal_ringing.IsChecked = !checkBox_use_personal_ringing.IsChecked;
        }

        private void popup_delay_popup_opened_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Logs the chosen value from the sender combo and unlocks Save once the page is
            // loaded.
            Manager.Console.SendMessage(LogLevel.Info, "Keep popup open for : " + (sender as ComboBox)?.SelectedValue + " secondes", LogType.App);
            if (m_isLoaded)
                UnlockSaveAndCancel();
        }

        private void combobox_type_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Popup type and size reach the config only through SaveParam, which stores each combo
            // index as its enum.
            if (m_isLoaded) UnlockSaveAndCancel();
        }

        private void combobox_size_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_isLoaded) UnlockSaveAndCancel();
        }
    }
}
