/*
 * Runs the login screen of a SIP softphone: it loads saved profiles and update settings, turns the
 * typed address and credentials into a provisioning download, and hands the downloaded settings to
 * the SIP engine for registration. LoadConfig runs each time the main frame navigates to this page
 * and sets m_configIsLoad; Connection does nothing until that flag is set. A login attempt
 * normalises the address, downloads provisioning on a pool thread, saves the profile and SIP
 * settings, then starts SIP initialisation on another task. Wrapper_OnRegistrationChange receives
 * the registration result and either opens MainPage or restores the login view. m_tryConnexion
 * marks an attempt in progress; Connection, ShowSplashLoader and cancel all read or reset it.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using DorleLia.Constantes;
using DorleLia.Converter;
using DorleLia.Exceptions;
using DorleLia.Tools;
using DorleLia.Managers;
using System.Windows.Threading;
using System.Threading;

namespace DorleLia.Pages
{
    public sealed partial class LoginPage : Page, IDisposable
    {
        /// <summary>
        /// The application's main window, cast from Application.Current.MainWindow; its frame,
        /// title label and background are changed as the login view switches between its normal and
        /// loading states.
        /// </summary>
        private readonly MainWindow m_mainWindow;
        /// <summary>
        /// The list bound to the profile combobox; LoadConfig replaces it with the saved profiles,
        /// and Connection writes it back as the saved profile list.
        /// </summary>
        private ObservableCollection<Profile> m_profileList = new ObservableCollection<Profile>();
        /// <summary>
        /// True from the moment Connection starts an attempt until registration succeeds or fails,
        /// provisioning fails, or the user cancels; while true, Connection refuses a second
        /// attempt.
        /// </summary>
        private bool m_tryConnexion = false;
        /// <summary>
        /// Set at the end of LoadConfig, and also in its catch, so logging in is blocked only until
        /// the config load has finished.
        /// </summary>
        private bool m_configIsLoad = false;
        /// <summary>
        /// The task running InitializePjsipAndConnect; the cancel handler disposes it only once it
        /// has completed.
        /// </summary>
        private Task PjsipThreadConnection;

        public LoginPage()
        {
            InitializeComponent();
            // Publishes this page through a static field on MainWindow so other code can reach it.
            MainWindow.m_loginPage  = this;
            // The cast gives null when no main window has been set yet; the frame subscription
            // below is skipped in that case.
            m_mainWindow            = (MainWindow)Application.Current.MainWindow;

            // On select combobox login
            ComboboxProfiles.SelectionChanged += (s, e) =>
            {
                // Any exception here, including First finding no profile with the selected Id, is
                // logged instead of escaping the event handler.
                try
                {
                    if(ComboboxProfiles.SelectedItem == null)
                        return;

                    // Looks the selection up by Id in m_profileList, so the address and password
                    // come from the list that is bound to the combobox.
                    var p = m_profileList.First(prof => prof.Id == ((Profile)ComboboxProfiles.SelectedItem).Id);

                    textBox_address.Text = p.Address;
                    // Stored passwords are encrypted; an empty stored password clears the box
                    // rather than being decrypted.
                    if (!string.IsNullOrEmpty(p.Password))
                        textBox_password.Password = Tools.Crypto.DecryptRijndaelManaged(p.Password);
                    else
                        textBox_password.Password = "";
                    ComboboxProfiles.SelectedItem = p;
                }
                catch (Exception ex)
                {
                    Manager.Console.SendMessage(LogLevel.Error, "Can't load profil : " + ex.ToString(), LogType.User);
                }
            };

            // Event for load GUI config
            if (m_mainWindow != null)
                m_mainWindow.frame.Navigated += NavigationService_Navigated;
        }

        /// <summary>
        /// Filters frame navigations by content type, so navigating to MainPage or any other page
        /// does not reload the login config.
        /// </summary>
        private void NavigationService_Navigated(object sender, NavigationEventArgs e)
        {
            if (e.Content.GetType() == typeof(LoginPage))
            {
                LoadConfig();
            }           
        }

        private void button_login_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Connection();
        }

        // State : true = interface loader / false = login page
        private async void ShowSplashLoader()
        {
            // The branch is chosen from m_tryConnexion when the dispatcher runs this, not when the
            // method is called, so callers set or clear the flag first. Being async void, callers
            // do not wait for it.
            await Dispatcher.InvokeAsync(() =>
            {
                if(m_tryConnexion)
                {
                    loadFrame.Visibility                                = Visibility.Visible;
                    m_mainWindow.backgroundMainWindow.Background        = new SolidColorBrush(Colors.White);
                    m_mainWindow.label_title.Foreground                 = new SolidColorBrush(Colors.Black);
                    splashLogo.Visibility                               = Visibility.Collapsed;
                }
                else
                {
                    loadFrame.Visibility                                = Visibility.Collapsed;
                    m_mainWindow.backgroundMainWindow.Background        = (Brush)(new BrushConverter()).ConvertFrom("#FF282D30");
                    m_mainWindow.label_title.Foreground                 = new SolidColorBrush(Colors.White);
                    splashLogo.Visibility                               = Visibility.Visible;
                    // Besides restoring the login visuals, the reset path puts the button back to
                    // its idle caption and disposes the SIP engine, so a later attempt starts a
                    // fresh one.
                    ChangeStateButtonConnection("Connexion", Colors.White);

                    //Cleanup the pjsip
                    Manager.SipEngine.Dispose();

                    m_tryConnexion = false;
                }
            });
        }

        /// <summary>
        /// Scans Manager.Config.Profiles on a pool task and returns the first profile whose Id
        /// matches, or null when none does.
        /// </summary>
        private async Task<Profile> GetProfile(string id)
        {
            return await Task.Factory.StartNew(() =>
            {
                foreach(Profile profil in Manager.Config.Profiles)
                {
                    if (profil.Id == id)
                        return profil;
                }
                return null;
            });
        }

        /// <summary>
        /// Validates the form, normalises the address, then queues the real login onto the
        /// dispatcher and returns. The queued work downloads provisioning, saves the profile and
        /// SIP settings, and starts SIP initialisation, whose result comes back through
        /// Wrapper_OnRegistrationChange.
        /// </summary>
        public async void Connection()
        {
            try
            {
                // Ignored while an attempt runs, once connected, or before LoadConfig has
                // finished; the auto-connect path in LoadConfig sets m_configIsLoad first for this
                // reason.
                if (!m_tryConnexion && !Manager.IsConnected && m_configIsLoad)
                {
                    // The combobox text is the login; all three of login, address and password
                    // must be non-empty.
                    if (String.IsNullOrEmpty(ComboboxProfiles.Text) || String.IsNullOrEmpty(textBox_address.Text) || String.IsNullOrEmpty(textBox_password.Password))
                    {
                        MessageBox.Show("Veuillez completer les champs");
                        return;
                    }
                    // Lowercasing first makes the later comparisons with "saas" and "clients"
                    // case-insensitive, and the normalised address is what gets saved in the
                    // profile.
                    textBox_address.Text = textBox_address.Text.ToLower();
                    bool isSaasP = false;
                    // Takes the first dotted group of four digit runs; when one is found the
                    // address is left exactly as typed.
                    var ip = new System.Text.RegularExpressions.Regex(@"([0-9]+\.[0-9]+\.[0-9]+\.[0-9]+)")
                                            .Match(textBox_address.Text).Groups[1].Value;
                    // Captures the label just before the provider suffix. For "x.clients" plus
                    // that suffix this captures "clients", which is why that value is excluded
                    // below.
                    var clientP = new System.Text.RegularExpressions.Regex(@"([A-Za-z0-9]+)\.dorrivel\.fr")
                                            .Match(textBox_address.Text).Groups[1].Value;
                    bool isClientP = false;
                    // Captures everything, including dots and hyphens, before the "clients"
                    // subdomain of the suffix.
                    var newProvClientP = new System.Text.RegularExpressions.Regex(@"([A-Za-z0-9-.]+)\.clients\.dorrivel\.fr")
                                            .Match(textBox_address.Text).Groups[1].Value;
                    bool isNewProvClientP = false;
                    if (String.IsNullOrEmpty(ip))
                    {
                        // Example: "acme" matches neither pattern, so it is treated as a short
                        // name and becomes "acme" plus the clients subdomain and suffix; "saas"
                        // alone becomes the saas host instead. "acme" with the suffix keeps its
                        // form, and "a.b" under the clients subdomain is rebuilt as "a.b" with
                        // that subdomain.
                        if (!String.IsNullOrEmpty(clientP) && clientP != "clients")
                            isClientP = true;
                        else if (!String.IsNullOrEmpty(newProvClientP)) // new prov
                            isNewProvClientP = true;
                        else
                            isSaasP = true;

                        if (isNewProvClientP)
                            textBox_address.Text = newProvClientP + ".clients.dorrivel.fr";
                        else if (isClientP)
                            textBox_address.Text = clientP + ".dorrivel.fr";
                        else if (isSaasP)
                        {
                            if (textBox_address.Text == "saas")
                                textBox_address.Text = "saas.dorrivel.fr";
                            else
                                textBox_address.Text = textBox_address.Text + ".clients.dorrivel.fr";
                        }
                    }

                    // The flag is raised inside this block before the work is queued, so a second
                    // click arriving after this point is stopped by the check above.
                    lock (this)
                    {
                        string sipDomaine = "", username="", password="";
                        object provisioning = null;
                        m_tryConnexion = true;
                        // Called with the flag already true, so it shows the loader instead of
                        // restoring the login view.
                        ShowSplashLoader();
                        // Not awaited: Connection returns at once, and everything in this lambda
                        // runs later on the UI thread, which lets it read the text boxes directly.
                        Dispatcher.InvokeAsync(async () =>
                        {
                            try
                            {
                                // The button becomes an orange cancel caption during the attempt.
                                await Dispatcher.InvokeAsync(() => ChangeStateButtonConnection("Annuler...", Colors.Orange, true));
                                
                                // Disables the login button and auto-connect checkbox until the
                                // attempt finishes.
                                UnlockGui(false);
                                Manager.Console.SendMessage(LogLevel.Debug, "Trying to get user file configuration...", LogType.Config);
                                ConfigApp cfgApp;
                                // Reads the stored user config afresh; a new empty ConfigApp
                                // stands in when none exists, so the saving below always has an
                                // object to fill.
                                Manager.GetConfig(out cfgApp);
                                if (cfgApp == null)
                                    cfgApp = new ConfigApp();


                                // save config
                                var result = MessageBoxResult.None;
                                try
                                {
                                    // Captures the form values into locals, so the pool-thread
                                    // provisioning call below never touches the controls.
                                    sipDomaine  = textBox_address.Text;
                                    username    = ComboboxProfiles.Text;
                                    password    = textBox_password.Password;
                                }
                                catch (Exception ex)
                                {
                                    Manager.Console.SendMessage(LogLevel.Error, "Can't save new config : " + ex.ToString(), LogType.Config);
                                }

                                if (result == MessageBoxResult.Cancel)
                                {
                                    m_tryConnexion = false;
                                    Dispatcher.Invoke(ShowSplashLoader);
                                    return;
                                }

                                // The download runs on a pool thread, so the window stays live and
                                // Annuler can be pressed. On failure prov is null, and
                                // ThrowProvisioningError has already queued the message and the
                                // reset of the login view. After Annuler the login goes no further.
                                await Task.Run(() => StartProvisioning(username, password, sipDomaine, out provisioning));

                                // The provisioning result is used only while the attempt is still
                                // live; cancel or ThrowProvisioningError clears m_tryConnexion and
                                // makes this false.
                                if (provisioning != null && m_tryConnexion)
                                {
                                    if(cfgApp.Profiles == null)
                                        cfgApp.Profiles = new ObservableCollection<Profile>();

                                    var needToSave      = false;
                                    // A successful login with an address and login pair not yet
                                    // saved builds a profile with a random 4-character Id and asks
                                    // whether to keep it; only a Yes adds it to the bound list.
                                    if (!string.IsNullOrEmpty(ComboboxProfiles.Text) && cfgApp.Profiles.FirstOrDefault(prof => prof.Address == textBox_address.Text && prof.Login == ComboboxProfiles.Text) == null)
                                    {
                                        needToSave              = true;
                                        var toSave              = new Profile
                                        {
                                            Id                  = UIDGenerator.RandomString(4),
                                            Address             = textBox_address.Text,
                                            Login               = ComboboxProfiles.Text
                                        };
                                        result                  = MessageBox.Show("Voulez vous enregistrer les identifiants ?", "Enregistrer", MessageBoxButton.YesNo, MessageBoxImage.Information);
                                        toSave.Password         = Crypto.EncryptRijndaelManaged(textBox_password.Password);
                                        if (result == MessageBoxResult.Yes)
                                            this.m_profileList.Add(toSave);
                                    }
                                    else
                                    {
                                        // For an existing profile with the same login and address,
                                        // the user is asked about saving the password when the
                                        // stored value differs from the encryption of the typed
                                        // one.
                                        foreach (Profile pro in m_profileList)
                                        {
                                            if (pro.Login == ComboboxProfiles.Text && pro.Address == textBox_address.Text && pro.Password != Crypto.EncryptRijndaelManaged(textBox_password.Password))
                                            {
                                                result = MessageBox.Show("Voulez vous enregistrer le mot de passe ?", "Enregistrer mot de passe", MessageBoxButton.YesNo, MessageBoxImage.Information);

                                                if (result == MessageBoxResult.Yes)
                                                    pro.Password = Crypto.EncryptRijndaelManaged(textBox_password.Password);
                                            }
                                        }
                                    }

                                    // The bound list becomes the saved profile list, so profiles
                                    // from the freshly read config are replaced by what the
                                    // combobox shows, including any profile just added.
                                    cfgApp.Profiles                             = m_profileList;
                                    // Picks the last-used profile in order: the selected combobox
                                    // item, then the first saved profile whose login equals the
                                    // typed text, then the newest list entry if one was just
                                    // saved, else none.
                                    if ((Profile)ComboboxProfiles.SelectedItem != null || cfgApp.Profiles.FirstOrDefault(pro => pro.Login == ComboboxProfiles.Text) != null)
                                        cfgApp.LastProfileUsed                  = ((Profile)ComboboxProfiles.SelectedItem)?.Id ?? cfgApp.Profiles.First(pro => pro.Login == ComboboxProfiles.Text)?.Id;
                                    else if(needToSave && result == MessageBoxResult.Yes)
                                        cfgApp.LastProfileUsed                  = m_profileList.Count > 0 ? m_profileList.Last().Id : null;
                                    else
                                        cfgApp.LastProfileUsed                  = null;
                                    // Keeps the checkbox's nullable value as is; LoadConfig
                                    // auto-connects only when it is true.
                                    cfgApp.AutoConnection                       = checkBox_auto_connection.IsChecked;

                                    // Get data from provisioning file
                                    Manager.Console.SendMessage(LogLevel.Debug, "Reading provisioning file and initialize variables to trying sip connection", LogType.Prov);
                                    // These keys must exist with the cast types. A missing key or
                                    // a type mismatch throws into the catch below, which logs it
                                    // and gives the login view back.
                                    cfgApp.Username_zoiper                      = (string)(provisioning as dynamic)["phone_authname"];
                                    cfgApp.PasswordProvisioning                 = (string)(provisioning as dynamic)["phone_password"];
                                    cfgApp.Port                                 = (int)(provisioning as dynamic)["sip_proxy_port"];
                                    cfgApp.Name                                 = (string)(provisioning as dynamic)["caller_id_name"];
                                    cfgApp.SipDomaine                           = (string)(provisioning as dynamic)["sip_domain"];
                                    cfgApp.SipProxy                             = (string)(provisioning as dynamic)["sip_proxy_address"];
                                    cfgApp.TransportPort                        = (int)(provisioning as dynamic)["sip_client_port"];

                                    // The SIP settings must be stored before the SIP task starts,
                                    // since Manager and the engine read them from the config.
                                    Manager.SetConfig(cfgApp);
                                    // SIP initialisation runs on a pool task; its outcome arrives
                                    // later through the registration event, not through this task.
                                    PjsipThreadConnection                       = Task.Factory.StartNew(new Action(InitializePjsipAndConnect));
                                }
                                else
                                {
                                    // Provisioning failed or was cancelled: StartProvisioning has
                                    // already shown the error code on the button, which stays red
                                    // for two seconds before the idle caption returns.
                                    button_login.Foreground                     = new SolidColorBrush(Colors.Red);
                                    await Task.Delay(2000);
                                    ChangeStateButtonConnection("Connexion", Colors.White);
                                }
                                // Re-enables the controls after both branches, even while SIP
                                // registration is still pending; the registration handler unlocks
                                // them again when it finishes.
                                UnlockGui(true);
                            }
                            catch (Exception ex)
                            {
                                // Any failure in the queued login, such as a missing provisioning
                                // key, clears the flag and goes back to the login view, whose
                                // reset also disposes the SIP engine.
                                Manager.Console.SendMessage(LogLevel.Debug, "An error has occurred during connection : " + ex, LogType.Prov);
                                m_tryConnexion = false;
                                ShowSplashLoader();
                                UnlockGui(true);
                            }
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // Covers only the synchronous part before the work is queued; failures inside the
                // queued lambda are handled by the inner catch.
                Manager.Console.SendMessage(LogLevel.Debug, "An error has occurred during connection : " + e, LogType.Prov);
                UnlockGui(true);
            }
        }

        // Get the provisioning file
        private void StartProvisioning(string username, string password, string uriTarget, out object prov)
        {
            // Runs on a pool thread under Task.Run; the result goes out through the out parameter
            // because the caller needs it after the await.
            Provisioning provClass                  = new Provisioning(username, password, uriTarget);
            Manager.Console.SendMessage(LogLevel.Debug, "Trying to get provisioning file : ", LogType.Prov);

            string result;
            // GetProvisioning returns null on success and an error code otherwise; that code is
            // shown on the button and turned into a message.
            if ((result = provClass.GetProvisioning()) != null)
            {
                prov                                = null;
                ChangeStateButtonConnection(result, Colors.Red);
                ThrowProvisioningError(result);
            }
            else
            {
                Manager.Console.SendMessage(LogLevel.Debug, "Provisioning has been downloaded and loaded", LogType.Prov);
                // prov is set on both branches, so the caller can rely on null meaning failure.
                prov                                = provClass.LoadProvisioning();
            }
            // The provisioning object is disposed after either branch, once its loaded data has
            // been handed out.
            provClass.Dispose();
        }

        private void ThrowProvisioningError(string codeResult)
        {
            // Queued to the dispatcher because this is called from the pool thread; the switch
            // uses the lowercased code, so case does not matter.
            Dispatcher.InvokeAsync(() =>
            {
                switch(codeResult.ToLower())
                {
                    case "unauthorized":
                        Manager.Console.SendMessage(LogLevel.Error, "Prov: Bad login", LogType.Prov);
                        MessageBox.Show("Identifiants incorrects ou softphone non activé");
                        break;
                    case "nameresolutionfailure":
                        Manager.Console.SendMessage(LogLevel.Error, "Prov: Can't resolve address.", LogType.Prov);
                        MessageBox.Show("Impossible de résoudre l'adresse.");
                        break;
                    default:
                        Manager.Console.SendMessage(LogLevel.Error, "Can't get provisioning file, bad login or softphone disable : " + codeResult, LogType.Prov);
                        MessageBox.Show("Identifiant incorrecte ou softphone non activé");
                        break;
                }

                // Restores the login visuals like ShowSplashLoader but leaves the button showing
                // the error and does not dispose the SIP engine, which was never started on this
                // path.
                loadFrame.Visibility                                = Visibility.Collapsed;
                m_mainWindow.backgroundMainWindow.Background        = (Brush)(new BrushConverter()).ConvertFrom("#FF282D30");
                m_mainWindow.label_title.Foreground                 = new SolidColorBrush(Colors.White);
                splashLogo.Visibility                               = Visibility.Visible;
                m_tryConnexion                                      = false;
            });
        }

        //Load the GUI config
        private async void LoadConfig()
        {
            // StartNew with an async lambda returns a task of a task, so this await ends when the
            // lambda first yields; the rest of the load continues on the pool.
            await Task.Factory.StartNew(async () =>
            {
                try
                {
                    Manager.Console.SendMessage(LogLevel.Debug, "Loading page", LogType.Config);
                    Manager.Console.SendMessage(LogLevel.Info, "Loading user preferences", LogType.Config);

                    // A true return means a saved user config exists; the else branch handles a
                    // first start without one.
                    if (Manager.GetConfig(out ConfigApp appcfg))
                    {
                        Manager.Console.SendMessage(LogLevel.Debug, "User loaded", LogType.Config);
                        // Made the shared config before the UI binding below, which reads
                        // Manager.Config.Profiles.
                        Manager.Config                  = appcfg;

                        Profile profile                 = null;
                        if(appcfg.Profiles != null && appcfg.LastProfileUsed != null)
                            profile = appcfg.Profiles.FirstOrDefault(profil => profil.Id == appcfg.LastProfileUsed);

                        // Add the config profile to the databinding
                        this.Dispatcher.Invoke(() =>
                        {
                            // Binding must happen on the UI thread; with no saved profiles an
                            // empty list is bound, so adding profiles later still works.
                            m_profileList               = Manager.Config.Profiles ?? new ObservableCollection<Profile>();
                            ComboboxProfiles.ItemsSource= m_profileList;
                        });

                        // Save update
                        bool needSave = false;
                        if (appcfg.SoftphoneVersion == null || new Version(appcfg?.SoftphoneVersion) != Assembly.GetExecutingAssembly().GetName().Version && Assembly.GetExecutingAssembly().GetName().Version > new Version(appcfg?.SoftphoneVersion))
                        {
                            needSave = true;
                            appcfg.SoftphoneVersion             = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                            appcfg.LastSavedSoftphoneVersion    = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                        }

                        // Check update
                        var updateService                       = new UpdateService();
                        // When IsUpper is false the config is marked up to date; when true, the
                        // update menu entry is shown.
                        var result                              = updateService.CheckVersion().IsUpper();
                        if (!result)
                        {
                            appcfg.IsUpToDate                   = true;
                        }
                        else
                        {
                            // Show button in setting GUI
                            MainWindow.m_mainWindow.Dispatcher.Invoke(() => MainWindow.m_mainWindow.menuItem_update.Visibility = Visibility.Visible);
                        }
                        // Flags an update when the published web version exceeds the last version
                        // recorded. A missing LastSavedSoftphoneVersion throws into the catch
                        // below, which still marks the config loaded.
                        if (updateService.GetWebVersion() > new Version(appcfg?.LastSavedSoftphoneVersion))
                        {
                            needSave                            = true;
                            appcfg.IsUpToDate                   = false;
                        }

                        // Message box
                        if ((result && !appcfg.ByPassUpdate) || (needSave && !appcfg.IsUpToDate))
                        {
                            // No owner window is given because this runs on a pool thread; Cancel
                            // changes nothing, so the prompt returns on the next load.
                            var dialog = MessageBox.Show("[" + updateService.GetDateFile() + "] Une nouvelle version de Dorrivel Phone est disponible, voulez vous la télécharger pour l'installer ?", "", MessageBoxButton.YesNoCancel, MessageBoxImage.Information, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                            if (dialog == MessageBoxResult.Yes)
                            {
                                Process.Start(updateService.GetDownloadUrl());
                                appcfg.ByPassUpdate = false;
                            }
                            else if (dialog == MessageBoxResult.No)
                            {
                                appcfg.ByPassUpdate                 = true;
                                appcfg.IsUpToDate                   = false;
                                appcfg.LastSavedSoftphoneVersion    = updateService.GetWebVersion().ToString();
                            }
                        }

                        // Saved before the auto-connect below, which itself saves the config again
                        // through Connection.
                        Manager.SetConfig(appcfg);

                        if (profile != null)
                        {
                            Manager.Console.SendMessage(LogLevel.Debug, "Set user configuration to GUI", LogType.Config);
                            this.Dispatcher.Invoke(() =>
                            {
                                textBox_address.Text        = profile.Address;
                                if (!String.IsNullOrEmpty(profile.Password))
                                    textBox_password.Password = Crypto.DecryptRijndaelManaged(profile.Password);
                                ComboboxProfiles.Text       = profile.Login;
                                checkBox_auto_connection.IsChecked = appcfg.AutoConnection;
                            });
                            // Auto-connect requires the flag set and a stored password;
                            // m_configIsLoad is raised early because Connection ignores calls
                            // until it is true.
                            if (appcfg.AutoConnection != null)
                                if (appcfg.AutoConnection.Value)
                                    if(!string.IsNullOrEmpty(profile.Password))
                                    {
                                        m_configIsLoad = true;
                                        // Connection reads and writes controls, so it is run on
                                        // the application dispatcher rather than on this pool
                                        // thread.
                                        await Application.Current.Dispatcher.InvokeAsync(new Action(Connection));
                                    }
                        }

                        // Start Minimized
                        if (appcfg.StartMinimized != null)
                        {
                            if (appcfg.StartMinimized.Value)
                            {
                                await Dispatcher.InvokeAsync(() => m_mainWindow.ShowHideWindow(false));
                            }
                        }
                        // Always visible (top of windows)
                        if(appcfg.TopMost)
                        {
                            await Dispatcher.InvokeAsync(() => m_mainWindow.Topmost = true);
                        }
                    }
                    else
                    {
                        // First start with no saved config: the documentation is offered before
                        // the update check.
                        var dialog = MessageBox.Show("Voulez-vous voir la documentation ?", "", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                        if (dialog == MessageBoxResult.Yes)
                        {
                            Process.Start("https://docs.example/softphone/guide");
                        }

                        if (appcfg == null)
                            appcfg = new ConfigApp();

                        // Check update
                        var updateService = new UpdateService();
                        var result = updateService.CheckVersion().IsUpper();
                        // With no saved config there is no recorded web version, so only the
                        // version check and the bypass flag decide the prompt.
                        if (result && !appcfg.ByPassUpdate)
                        {
                            dialog = MessageBox.Show("[" + updateService.GetDateFile() + "] Une nouvelle version de Dorrivel Phone est disponible, voulez vous la télécharger pour l'installer ?", "", MessageBoxButton.YesNoCancel, MessageBoxImage.Information, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                            if (dialog == MessageBoxResult.Yes)
                            {
                                Process.Start(updateService.GetDownloadUrl());
                            }
                            else if (dialog == MessageBoxResult.No)
                            {
                                // No records both versions and the bypass, so the saved config on
                                // a later start takes the normal branch above.
                                appcfg.ByPassUpdate                 = true;
                                appcfg.SoftphoneVersion             = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                                appcfg.LastSavedSoftphoneVersion    = updateService.GetWebVersion().ToString();
                            }
                        }

                        Manager.SetConfig(appcfg);

                        Manager.Console.SendMessage(LogLevel.Debug, "User configuration not found.", LogType.Config);
                    }
                    
                    // Set last, so a login click during the update prompts is still ignored.
                    m_configIsLoad                                  = true;
                }
                catch(Exception ex)
                {
                    Manager.Console.SendMessage(LogLevel.Debug, ex + ex.StackTrace, LogType.Config);
                    // Also set on failure, so a broken config load does not block manual login.
                    m_configIsLoad                                  = true;
                }
            });
        }

        /// <summary>
        /// Safe to call from any thread because it dispatches synchronously to the UI; it toggles
        /// only the login button and the auto-connect checkbox.
        /// </summary>
        public void UnlockGui(bool isUnlocked)
        {
            Manager.Console.SendMessage(LogLevel.Info, "Gui unlocked (true = libre/false = locked) : " + isUnlocked, LogType.App);
            this.Dispatcher.Invoke(() =>
            {
                checkBox_auto_connection.IsEnabled = isUnlocked;
                button_login.IsEnabled = isUnlocked;
            });
        }

        /// <summary>
        /// Runs on the pool task started by Connection. The Manager is initialised only when
        /// GetState reports it is not, the ringing manager is started, and the registration handler
        /// is attached before InitPjsip so the engine's first state change is received.
        /// </summary>
        public void InitializePjsipAndConnect()
        {
            if(!Manager.GetState())
                Manager.Initialize();

            Singleton<RingingManager>.GetInstance().Start();

            // Connect to sip server
            Manager.Console.SendMessage(LogLevel.Debug, "Init pjsip", LogType.Sip);

            Manager.SipEngine.Wrapper.OnRegistrationChange += Wrapper_OnRegistrationChange;

            Manager.SipEngine.InitPjsip();

            Manager.Console.SendMessage(LogLevel.Error, "Thread Pjsip is on C# : " + Manager.SipEngine.LibIsThreadRegistered(), LogType.Sip);
        }

        /// <summary>
        /// Dispatches synchronously, so it works from the pool thread in StartProvisioning as well
        /// as from the UI thread; the button stays enabled unless enable is false.
        /// </summary>
        private void ChangeStateButtonConnection(string str, Color color, bool enable = true)
        {
            this.Dispatcher.Invoke(() =>
            {
                button_login.Content = str;
                button_login.Foreground = new SolidColorBrush(color);
                button_login.IsEnabled = enable;
            });
        }

        // Occurred when the sip connection change state
        private void Wrapper_OnRegistrationChange(object sender, EventArgs e)
        {
            // The registration code arrives as the sender and must be a string; the whole reaction
            // is queued at idle priority on the UI thread.
            var registerCode = (string)sender;
            this.Dispatcher.InvokeAsync(new Action(() =>
            {
                switch (registerCode.ToLower())
                {
                    case "ok":
                        // On success a new MainPage is built and shown, notifications and devices
                        // are set up, and the title gets the SIP domain appended.
                        MainWindow.m_mainPage                           = new MainPage();
                        Manager.Notification                            = Tools.Singleton<NotifManager>.GetInstance().Initialize();
                        Manager.Console.SendMessage(LogLevel.Debug, "Research device available on the system", LogType.Device);
                        Manager.Device.SearchDevices(true);
                        MainWindow.m_mainWindow.label_title.Content = MainWindow.m_mainWindow.label_title.FindResource("softphone_title");
                        MainWindow.m_mainWindow.label_title.Content += " (" + Manager.Config.SipDomaine + ")";
                        m_mainWindow.frame.Navigate(MainWindow.m_mainPage);
                        m_mainWindow.Width                              = 610;
                        m_mainWindow.Height                             = 420;

                        Manager.Console.SendMessage(LogLevel.Debug, "SIP: Connected to server", LogType.Sip);
                        ChangeStateButtonConnection("Connexion", Colors.White);
                        // Marking the connection stops Connection from starting another attempt.
                        Manager.IsConnected                             = true;

                        // Event no more used
                        Manager.SipEngine.Wrapper.OnRegistrationChange  -= Wrapper_OnRegistrationChange;

                        Manager.Console.SendMessage(LogLevel.Debug, "SIP: Successful register", LogType.Sip);
                        m_tryConnexion                                  = false;

                        loadFrame.Visibility                            = Visibility.Collapsed;
                        m_mainWindow.backgroundMainWindow.Background    = (Brush)(new BrushConverter()).ConvertFrom("#FF282D30");
                        m_mainWindow.label_title.Foreground             = new SolidColorBrush(Colors.White);
                        splashLogo.Visibility                           = Visibility.Visible;

                        break;

                    case "badlogin":
                        // A failed registration clears the attempt flag, and the SIP engine is
                        // disposed in a further queued call that runs after this handler returns.
                        m_tryConnexion                                  = false;
                        MessageBox.Show("Mauvais identifiants Sip");
                        this.Dispatcher.InvokeAsync(new Action(() =>
                        {
                            Manager.SipEngine.Dispose();
                        }));
                        ChangeStateButtonConnection("Mauvais identifiants Sip", Colors.Red);
                        Manager.Console.SendMessage(LogLevel.Debug, "SIP: Bad login", LogType.Sip);

                        loadFrame.Visibility                            = Visibility.Collapsed;
                        m_mainWindow.backgroundMainWindow.Background    = (Brush)(new BrushConverter()).ConvertFrom("#FF282D30");
                        m_mainWindow.label_title.Foreground             = new SolidColorBrush(Colors.White);
                        splashLogo.Visibility                           = Visibility.Visible;
                        break;

                    case "inprogress":
                        // An intermediate state: the button is disabled in orange and
                        // m_tryConnexion stays true while registration continues.
                        ChangeStateButtonConnection("Connexion en cours...", Colors.Orange, false);
                        Manager.Console.SendMessage(LogLevel.Debug, "Sip: Connexion en cours...", LogType.Sip);
                        break;
                    default:
                        // Any other code counts as a failure and is shown to the user verbatim,
                        // then handled like a bad login.
                        m_tryConnexion                                  = false;
                        Manager.Console.SendMessage(LogLevel.Debug, "Sip: Une erreur a eu lieu : " + registerCode, LogType.Sip);
                        MessageBox.Show(registerCode);
                        this.Dispatcher.InvokeAsync(new Action(() =>
                        {
                            Manager.SipEngine.Dispose();
                        }));
                        ChangeStateButtonConnection("Erreur: " + registerCode, Colors.Red);

                        loadFrame.Visibility                            = Visibility.Collapsed;
                        m_mainWindow.backgroundMainWindow.Background    = (Brush)(new BrushConverter()).ConvertFrom("#FF282D30");
                        m_mainWindow.label_title.Foreground             = new SolidColorBrush(Colors.White);
                        splashLogo.Visibility                           = Visibility.Visible;
                        break;
                }
                
                // Runs after every case, including the in-progress one.
                UnlockGui(true);
                Manager.Console.SendMessage(LogLevel.Debug, "Connection state : " + registerCode.ToLower(), LogType.Sip);
            }), DispatcherPriority.ApplicationIdle);
        }
             
        /// <summary>
        /// Manager is disposed first, and ShowSplashLoader then disposes the SIP engine again while
        /// restoring the login view. A SIP initialisation still running is not disposed, since
        /// only a finished task can be.
        /// </summary>
        private void Button_Click_cancel_connection(object sender, RoutedEventArgs e)
        {
            if (PjsipThreadConnection != null && PjsipThreadConnection.IsCompleted)
                PjsipThreadConnection.Dispose();
            Manager.Dispose();

            // Cleared before ShowSplashLoader because that method picks the reset branch from this
            // flag; it also makes the login lambda ignore a provisioning result that arrives
            // later.
            m_tryConnexion = false;
            ShowSplashLoader();
        }

        private async void Button_Click_RemoveProfile(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is the profile row it belongs to; when the source
            // is not a button, null is passed and nothing matching is removed.
            this.m_profileList.Remove((e.Source as System.Windows.Controls.Button)?.DataContext as Profile);
            Manager.Config.Profiles                     = m_profileList;
            // The save runs on a pool task after the list change, so the click handler returns
            // without waiting for it.
            await Task.Factory.StartNew(() => { Manager.SetConfig(); });
        }

        private void Button_Click_open_doc(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failure to open the documentation is passed to ExceptionDispatcher instead of
                // crashing the handler.
                Process.Start("https://docs.example/softphone/guide");
            }
            catch (Exception ex)
            {
                new ExceptionDispatcher(ex);
            }
        }

        private void Dispose(bool disposing)
        {
            // Only the managed cleanup exists: detaching the registration handler from the SIP
            // wrapper, so the engine no longer calls into this page.
            if (disposing)
            {
                Manager.SipEngine.Wrapper.OnRegistrationChange -= Wrapper_OnRegistrationChange;
            }
        }

        public void Dispose()
        {
            // The public Dispose takes the managed path; the disposing flag is false only if
            // Dispose(bool) is called directly with false, which does nothing.
            Dispose(true);
            // Take yourself off the Finalization queue
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }
    }
}
