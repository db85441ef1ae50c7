/*
 * Runs the dial-pad page of a SIP softphone window: a number box and keypad that either build a
 * number to dial or, while a call is in communication, send DTMF tones; a call list bound to
 * Manager.Call.CallList with per-row hang-up and hold/answer buttons; and a registration status
 * line. Registration reports arrive as strings through OnRegistrationChange and are applied on the
 * UI thread. Any report other than "ok" turns the status red, starts a pulsing warning popup and
 * arms a timer that ends all calls once 15 seconds have passed since the latest failure report. An
 * "ok" report stops the timer, the pulse loop and the popup. The French placeholder and error
 * texts in the number box act as sentinel values that several handlers test and clear, and the
 * static focus flag links the box's focus handlers to the call button.
 */
using DorleLia.Constantes;
using DorleLia.Managers;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Timers;

namespace DorleLia.Pages
{
    public partial class MainPage : Page
    {
        private readonly MainWindow m_mainWindow;
        /// <summary>
        /// Static, so every MainPage instance shares the call that receives keypad tones.
        /// </summary>
        private static Call m_DtmfCall;
        /// <summary>
        /// Set during AppendTextToNumber when DtmfCall is in communication and cleared after a tone
        /// is sent, so each keypress works out the mode again.
        /// </summary>
        private bool m_dtmfEnabled;
        private string m_lastCalledNumber;
        /// <summary>
        /// True while the number box has focus; whoever clears it before moving focus away keeps
        /// the LostFocus handler from moving focus a second time.
        /// </summary>
        public static bool m_textboxNumberIsFocus;
        /// <summary>
        /// Guards the pulse loop: set when the loop starts, cleared by an "ok" report, which ends
        /// the loop at its next check.
        /// </summary>
        private bool m_canPlayAnim;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread at its default interval; only
        /// non-ok registration reports start it.
        /// </summary>
        private Timer m_connectionUnreachable = new Timer();
        /// <summary>
        /// Unix time in seconds of the latest non-ok report; each such report overwrites it.
        /// </summary>
        private int m_connectionUnreachable_start;
        /// <summary>
        /// Limits EndAllCall to once per outage; only an "ok" report resets it.
        /// </summary>
        private bool m_callCleaned;

        public static Call DtmfCall
        {
            get => m_DtmfCall;
            set => m_DtmfCall = value;
        }

        public MainPage()
        {
            InitializeComponent();
            m_mainWindow = (MainWindow)Application.Current.MainWindow;
            MainWindow.m_mainPage = this;
            m_mainWindow.menu.Visibility = Visibility.Visible;

            Manager.Call.CallList.CollectionChanged += CallsList_CollectionChanged;
            listView_calls.ItemsSource = Manager.Call.CallList;

            Manager.SipEngine.Wrapper.OnRegistrationChange += Wrapper_OnRegistrationChange;
            // The status shows as registered, with the OK colour, until the first report arrives.
            textBox_status.SetResourceReference(ContentProperty, "uc_registred");
            textBox_status.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(ColorApp.STATUS_OK);
            label_name.Content = Manager.Config.Name;

            // The ParamPage is kept in a static on MainWindow, so later MainPage instances reuse
            // the first one.
            if (MainWindow.m_paramPage == null)
                MainWindow.m_paramPage = new ParamPage();
        }

        private void CallsList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Leaves the given call as the only item in the list with IsSelected set.
        /// </summary>
        public void SelectCallInListview(Call call)
        {
            if (!call.IsSelected)
                call.IsSelected = true;

            foreach (Call c in listView_calls.Items)
                if (c != call)
                    c.IsSelected = false;
        }

        private void UpdateRegistrationStatus(bool isRegistered)
        {
            // This is only called on main thread!
            textBox_status.SetResourceReference(ContentProperty, isRegistered ? "uc_registred" : "uc_not_registred");
        }

        private void M_connectionUnreachable_Elapsed(object sender, ElapsedEventArgs e)
        {
            //hangup all call pour liberer port ouvert si timer a trop duré
            var start = m_connectionUnreachable_start;
            var now = (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
            // Example: start 1000 and now 1015 gives 1015 < 1015, false; at now 1016 the calls are
            // ended. Later ticks skip because m_callCleaned is set.
            if(start + 15 < now && m_callCleaned == false)
            {
                // The flag is set right after queuing the work to the pjsip thread, so it does not
                // wait for EndAllCall to finish.
                Manager.SipEngine.DispatchThreadPjsipAsync(new Action(() =>
                {
                    Manager.SipEngine.EndAllCall();
                }), true);
                m_callCleaned = true;
            }
        }

        private void Wrapper_OnRegistrationChange(object sender, System.EventArgs e)
        {
            try
            {


                // The sender carries the status text; a non-string or null sender throws here or
                // at ToLower and is logged by the catch below.
                var info = (string)sender;

                if (info.ToLower() != "ok")
                {
                    Manager.Console.SendMessage(LogLevel.Debug, "Etat de la connexion : " + info.ToLower(), LogType.Sip);
                }

                // Dispatcher.Invoke runs the block on the UI thread and waits for it, so
                // exceptions raised inside it also reach the catch below.
                m_mainWindow.Dispatcher.Invoke(new Action(() =>
                {
                    bool isRegistered;

                    switch (info.ToLower())
                    {
                        case "ok":
                            // Clearing the flag lets the next outage trigger the call cleanup
                            // again.
                            m_callCleaned = false;
                            m_connectionUnreachable.Elapsed -= M_connectionUnreachable_Elapsed;
                            m_connectionUnreachable.Stop();

                            MainWindow.m_mainPage.textBox_status.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(ColorApp.STATUS_OK);
                            isRegistered = true;
                            // Ends the pulse loop at its next check, up to four seconds later; the
                            // popup is hidden at once below.
                            m_canPlayAnim = false;


                            
                            popup_connexion_probleme.Visibility = Visibility.Collapsed;

                            break;
                        default:
                            {
                                m_connectionUnreachable.Start();
                                // Every failure report restarts the 15-second window: reports at
                                // 100 s and 110 s lead to cleanup only after 125 s.
                                m_connectionUnreachable_start = (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                                m_connectionUnreachable.AutoReset = true;
                                // Detached first, so reports in a row keep a single subscription.
                                m_connectionUnreachable.Elapsed -= M_connectionUnreachable_Elapsed;
                                m_connectionUnreachable.Elapsed += M_connectionUnreachable_Elapsed;

                                MainWindow.m_mainPage.textBox_status.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFE24545");
                                isRegistered = false;

                                // Only one pulse loop runs at a time; later failure reports skip
                                // this while it is active.
                                if (m_canPlayAnim == false)
                                {
                                    m_canPlayAnim = true;

                                    // The loop is queued on the UI thread; its awaits free the
                                    // thread between animation steps.
                                    Dispatcher.InvokeAsync(async () =>
                                    {
                                        popup_connexion_probleme.Visibility = Visibility.Visible;

                                        while (m_canPlayAnim)
                                        {
                                            // Each pass starts a fade from 1.0 to 0.5, waits 2 s,
                                            // then starts a fade from 0.5 to 1.0 and waits 2 s.
                                            var myDoubleAnimation = new DoubleAnimation();
                                            myDoubleAnimation.From = 1.0;
                                            myDoubleAnimation.To = 0.5;
                                            myDoubleAnimation.Duration = new Duration(TimeSpan.FromSeconds(2));
                                            myDoubleAnimation.AutoReverse = true;
                                            myDoubleAnimation.RepeatBehavior = new RepeatBehavior(1);

                                            popup_connexion_probleme.BeginAnimation(OpacityProperty, myDoubleAnimation);

                                            await Task.Delay(2000);

                                            myDoubleAnimation = new DoubleAnimation();
                                            myDoubleAnimation.From = 0.5;
                                            myDoubleAnimation.To = 1.0;
                                            myDoubleAnimation.Duration = new Duration(TimeSpan.FromSeconds(2));
                                            myDoubleAnimation.AutoReverse = true;
                                            myDoubleAnimation.RepeatBehavior = new RepeatBehavior(1);

                                            popup_connexion_probleme.BeginAnimation(OpacityProperty, myDoubleAnimation);

                                            await Task.Delay(2000);
                                        }
                                    });
                                }

                                break;
                            }
                    }

                    // Both switch branches set isRegistered, which picks the resource key for the
                    // status text.
                    MainWindow.m_mainPage.UpdateRegistrationStatus(isRegistered);
                }));
            }
            catch (Exception ex)
            {
                Manager.Console.SendMessage(LogLevel.Error, "Un probleme durant le changement d'etat de la connexion : " + ex.StackTrace, LogType.Sip);
            }
        }

        public void button_click_dailpad(object sender, RoutedEventArgs e)
        {
            var btn = e.Source as Button;
            AppendTextToNumber(btn);
        }

        /// <summary>
        /// btn carries a keypad button; callers without one pass byPass with a value, where "-1"
        /// erases the last character.
        /// </summary>
        public void AppendTextToNumber(Button btn, bool byPass = false, string value = "")
        {
            try
            {
                // With no active call left, DtmfCall is dropped, so the keypad goes back to
                // composing a number.
                Manager.Call.GetActiveCalls(out var activeCalls);

                if (activeCalls.Count <= 0)
                    DtmfCall = null;

                // Sentinel texts are cleared first, so new digits are not appended to them.
                if (textBox_number.Text == "Entrez un numéro" || textBox_number.Text == "Numéro invalide")
                    textBox_number.Text = "";

                // While the box has focus the keyboard types into it directly, and keypad input is
                // ignored.
                if (textBox_number.IsFocused)
                    return;

                if (btn == null && byPass == false)
                    return;

                Manager.SipEngine.ActiveDtmf();

                if (DtmfCall != null && DtmfCall.IsInComunication)
                    m_dtmfEnabled = true;

                // Invalid text blocks both appending and tones; CheckCanonicalNumber flashes the
                // error.
                if (CheckCanonicalNumber())
                    return;

                if (!m_dtmfEnabled)
                {
                    if (value == "-1")
                    {
                        // "123" becomes "12". On empty text Substring(0, -1) throws
                        // ArgumentOutOfRangeException, which the catch ignores.
                        textBox_number.Text = textBox_number.Text.Substring(0, textBox_number.Text.Length - 1);
                        return;
                    }

                    if (byPass)
                    {
                        textBox_number.Text += value;
                        return;
                    }

                    textBox_number.Text += btn.Content.ToString();
                }
                else if (activeCalls.Count > 0 || m_dtmfEnabled)
                {
                    if (byPass)
                    {
                        if (value == "-1")
                            return;

                        // In tone mode the digit goes to the call and its DialHistory and the box
                        // is left unchanged.
                        Manager.SipEngine.Dtmf(DtmfCall, value);
                        DtmfCall.DialHistory += value;
                        Manager.Ringing.MakeBip();
                    }
                    else
                    {
                        if (btn.Content.ToString() == "-1")
                            return;

                        Manager.SipEngine.Dtmf(DtmfCall, btn.Content.ToString());
                        DtmfCall.DialHistory += btn.Content.ToString();
                        Manager.Ringing.MakeBip();
                    }

                    // Cleared so the next press checks DtmfCall again.
                    m_dtmfEnabled = false;

                    // Puts the placeholder back, since the sentinel clearing above may have
                    // emptied the box.
                    if (textBox_number.Text == "")
                        textBox_number.Text = "Entrez un numéro";
                }
            }
            catch (Exception ex)
            {
                if (ex.GetType() == typeof(ArgumentOutOfRangeException))
                    return;

                Manager.Console.SendMessage(LogLevel.Error, ex.ToString(), LogType.Call);
            }
        }

        public void button_Click_call(object sender, RoutedEventArgs e)
        {
            // With an empty or placeholder box, the first press only recalls the last number (when
            // it differs from ""), and a second press dials it.
            if (textBox_number.Text == "Entrez un numéro" || textBox_number.Text == "")
                if (m_lastCalledNumber != "")
                {
                    textBox_number.Text = m_lastCalledNumber;
                    return;
                }

            if (CheckCanonicalNumber())
                return;

            Manager.SipEngine.MakeCall(textBox_number.Text.Trim());
            m_lastCalledNumber = textBox_number.Text.Trim();
            // The dialled number is kept in m_lastCalledNumber, so resetting the box to the
            // placeholder loses nothing.
            textBox_number.Text = "Entrez un numéro";

            // cancel textbox focus after call (non modal behavior)
            if (m_textboxNumberIsFocus)
            {
                // The flag is cleared before MoveFocus so the LostFocus this move raises does not
                // move focus again.
                m_textboxNumberIsFocus = false;
                TraversalRequest tReq = new TraversalRequest(FocusNavigationDirection.Previous);
                textBox_number.MoveFocus(tReq);
            }
        }

        /// <summary>
        /// Returns true when the text must not be used; for "12a" it shows the error for 2 s, then
        /// restores "12a".
        /// </summary>
        private bool CheckCanonicalNumber()
        {
            // Allowed characters are digits, '+', '*' and '#'; an empty string passes.
            if (Regex.IsMatch(textBox_number.Text, @"^[+*#0-9]*$"))
                return false;
            // The error text already shown keeps its own pending restore of the user's input.
            if (textBox_number.Text == "Numéro invalide")
                return true;

            // Captured before the error text replaces it, so the restore brings back what the user
            // typed.
            var temp = textBox_number.Text;
            // Runs off the UI thread and changes the box through Dispatcher.Invoke, so the
            // 2-second delay does not block the UI.
            Task.Factory.StartNew(async () =>
            {
                Dispatcher.Invoke(() => textBox_number.Text = "Numéro invalide");
                Dispatcher.Invoke(() => textBox_number.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFE24545"));
                await Task.Delay(2000);
                Dispatcher.Invoke(() => textBox_number.Text = temp);
                Dispatcher.Invoke(() => textBox_number.Foreground = new SolidColorBrush(Colors.Black));
            });

            return true;
        }

        private void Button_hangup_item(object sender, RoutedEventArgs e)
        {
            try
            {
                var btn = e.Source as Button;
                var call = btn?.DataContext as Call;

                if (call == null)
                    return;

                // A call that is not yet active is refused with SIP 487 (Request Terminated)
                // instead of being hung up.
                if (call.IsActive)
                    Manager.SipEngine.EndCall(call);
                else
                    Manager.SipEngine.Answer(call, 487);
            }
            catch (Exception ex)
            {
                Manager.Console.SendMessage(LogLevel.Error, ex.StackTrace, LogType.Sip);
            }
        }

        private void textBox_number_GotFocus(object sender, RoutedEventArgs e)
        {
            if (textBox_number.Text == "Entrez un numéro")
            {
                textBox_number.Text = "";
            }

            m_textboxNumberIsFocus = true;
        }

        private void textBox_number_LostFocus(object sender, RoutedEventArgs e)
        {
            if (textBox_number.Text == "")
                textBox_number.Text = "Entrez un numéro";
            if (m_textboxNumberIsFocus)
            {
                m_textboxNumberIsFocus = false;
                TraversalRequest tReq = new TraversalRequest(FocusNavigationDirection.Previous);
                textBox_number.MoveFocus(tReq);
            }
        }

        /// <summary>
        /// Focusing the window takes keyboard focus from the number box, which raises its LostFocus
        /// handler.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            m_mainWindow.Focus();
        }

        private void button_call_action_Click(object sender, RoutedEventArgs e)
        {
            var btn = e.Source as Button;
            var call = btn?.DataContext as Call;
            if (call == null)
                return;

            // CallState is updated locally right after each engine request, without waiting for a
            // state report.
            switch (call.CallState)
            {
                case CallState.Confirmed:
                    Manager.SipEngine.CallHold(call);
                    call.CallState = CallState.Hold;
                    break;
                case CallState.Hold:
                    Manager.SipEngine.ReInvite(call);
                    call.CallState = CallState.Confirmed;
                    break;
                case CallState.Early:
                    // An outbound call that is still ringing cannot be answered here, and it is
                    // not selected either.
                    if (call.CallDirection == CallDirection.Outbound)
                        return;

                    Manager.SipEngine.Answer(call, 200);
                    call.CallState = CallState.Confirmed;
                    break;
                case CallState.Connecting:
                    Manager.SipEngine.Answer(call, 200);
                    call.CallState = CallState.Confirmed;
                    break;
                // A disconnected call still falls through to selection below.
                case CallState.Disconnected:
                    break;
            }

            SelectCallInListview(call);
        }

        /// <summary>
        /// Mirrors the ListView selection into the calls' IsSelected flags.
        /// </summary>
        private void listView_calls_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listview = e.Source as ListView;
            var call = listview?.SelectedItem as Call;

            if (call == null)
                return;

            SelectCallInListview(call);
        }
    }
}
