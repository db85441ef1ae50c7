/*
 * Drives a SIP softphone through a PjsipCliWrapper. Initialize creates the wrapper and hooks its
 * incoming-call, call-state, media-state and error events. InitPjsip then starts the library and
 * registers the account, and the public methods place, answer, hold, transfer and end calls. Most
 * library calls go through DispatchThreadPjsipAsync, which runs each one on a fresh thread
 * registered with the library and can wait up to six seconds for it. The event handlers map the
 * library's reports onto Call objects held by Manager.Call, and the two state handlers lock on the
 * engine so they never run at the same time; Dispose unhooks the events and shuts the library
 * down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DorleLia.Constantes;
using DorleLia.Exceptions;
using DorleLia.Managers;
using DorleLia.Pages;
using DorleLia.Popups;
using DorleLia.Tools;

namespace DorleLia
{
    /// <summary>
    /// Initialize must run before any member that touches Wrapper, because nothing else here
    /// assigns it.
    /// </summary>
    public sealed class SipEngine : Singleton<SipEngine>, IDisposable
    {
        //DISPOSE
        private Boolean m_disposedValue;
        /// <summary>
        /// Shared by every dispatch and changed only through Interlocked.Increment, so the first
        /// dispatched thread is named "1", the next "2", and so on.
        /// </summary>
        private int m_pjsipThreadCounter;

        /// <summary>
        /// Sets IsInitialized to true even though Wrapper is still null at this point.
        /// </summary>
        public SipEngine()
        {
            IsInitialized = true;
        }

        /// <summary>
        /// Returns this so the call can be chained after getting the instance. Resetting
        /// m_disposedValue lets a later Dispose run again after a re-initialization.
        /// </summary>
        public SipEngine Initialize()
        {
            Wrapper = new PjsipWrapper.PjsipCliWrapper();

            //EVENTS
            Wrapper.OnIncomingCall += Wrapper_OnIncomingCall;
            Wrapper.OnIncomingCallForced += Wrapper_OnIncomingCallForced;
            Wrapper.OnCallStateChange += Wrapper_OnCallStateChange;
            Wrapper.OnMediaStateChange += Wrapper_OnMediaStateChange;
            // The error text is taken from sender.ToString(), and args is ignored.
            Wrapper.OnError += delegate (object sender, System.EventArgs args)
            {
                Managers.Manager.Console.SendMessage(LogLevel.Error, "[PJSIP][ERROR] " + sender.ToString(), LogType.Sip);
            };

            this.IsInitialized = true;
            this.m_disposedValue = false; //To detect redundant calls
            return this;
        }

        /// <summary>
        /// Scales between the 0–1 range used here and the wrapper's 0–100 range. Setting 0.5 sends
        /// 50, and a wrapper reading of 75 returns 0.75.
        /// </summary>
        private float VolumeOutput
        {
            get
            {
                // Stays 0 if the worker hasn't written it by the time the six-second wait ends.
                float vol = 0;
                DispatchThreadPjsipAsync(() =>
                {
                    vol = Wrapper.GetVolumeAudioOutput() / 100f;
                }, false);
                return vol;
            }
            set
            {
                DispatchThreadPjsipAsync(() =>
                {
                    // The cast truncates, so a product such as 50.9 is sent as 50.
                    int result = Wrapper.SetVolumeAudioOutput((uint)(value * 100.0f));
                    Manager.Console.SendMessage(LogLevel.Info, "[VOLUME] Change speaker volume done=" + result, LogType.Device);
                }, false);
            }
        }

        /// <summary>
        /// Uses the same scaling and waiting as VolumeOutput, applied to the microphone.
        /// </summary>
        private float VolumeInput
        {
            get
            {
                float vol = 0;
                DispatchThreadPjsipAsync(() =>
                {
                    vol = Wrapper.GetVolumeAudioInput() / 100f;
                }, false);
                return vol;
            }
            set
            {
                DispatchThreadPjsipAsync(() =>
                {
                    int result = Wrapper.SetVolumeAudioInput((uint)(value * 100.0f));
                    Manager.Console.SendMessage(LogLevel.Info, "[VOLUME] Change mic volume done=" + result, LogType.Device);
                }, false);
            }
        }

        /// <summary>
        /// Set only by Initialize and null until then.
        /// </summary>
        public PjsipWrapper.PjsipCliWrapper Wrapper { get; private set; }

        /// <summary>
        /// Returns at once. OnIncomingCall runs later on the main window's dispatcher with
        /// auto-answer off.
        /// </summary>
        void Wrapper_OnIncomingCall(object data, EventArgs e)
        {
            //va permettre a l'app de mettre en avant l'appel reçu
            MainWindow.m_mainWindow.Dispatcher.InvokeAsync(() =>
            {
                OnIncomingCall(data as DataWrapper, false);
            });
        }

        /// <summary>
        /// Other calls are put on hold on the raising thread before the UI is touched. The call is
        /// then built on the dispatcher as auto-answered, which means Confirmed and in
        /// communication.
        /// </summary>
        void Wrapper_OnIncomingCallForced(object data, EventArgs e)
        {
            CallHoldAllExcept(((DataWrapper)data).CallId);
            MainWindow.m_mainWindow.Dispatcher.InvokeAsync(() =>
            {
                OnIncomingCall(data as DataWrapper, true);
            });
        }

        /// <summary>
        /// Each call starts a new background thread at highest priority, registers it with the
        /// library under its number, runs method, and logs any exception instead of letting it
        /// escape. With async false the caller waits on Join for at most 6000 ms and then continues
        /// whether or not method has finished. Values written by method may therefore still hold
        /// their initial value when the caller reads them.
        /// </summary>
        public void DispatchThreadPjsipAsync(Action method, bool async = true)
        {
            // The counter only supplies the names under which the threads are registered. UI and
            // library threads both dispatch, so each takes its own number.
            int threadNumber = Interlocked.Increment(ref this.m_pjsipThreadCounter);

            var t = new Thread(() =>
            {
                // Registration comes before method because the library requires threads it didn't
                // create to be registered before they call into it.
                this.Wrapper.RegisterThread(Convert.ToString(threadNumber));

                try
                {
                    method();
                }
                catch (Exception ex)
                {
                    Manager.Console.SendMessage(LogLevel.Error, ex.ToString(), LogType.Sip);
                }
            });
            // Background threads don't keep the process alive when it exits.
            t.IsBackground = true;
            t.Priority = ThreadPriority.Highest;
            t.Name = Convert.ToString(threadNumber);
            t.Start();

            if (!async)
                t.Join(6000);
        }

        /// <summary>
        /// Sender is the library's call id. Nothing happens when the softphone has no calls or no
        /// Call with that id. Otherwise the call's info is fetched synchronously, and its state
        /// name picks the transition.
        /// </summary>
        private void Wrapper_OnCallStateChange(object sender, EventArgs e)
        {
            // Shares the engine lock with Wrapper_OnMediaStateChange, so state changes and media
            // changes are handled one at a time.
            lock (this)
            {
                try
                {
                    int callId = (int)sender;
                    if (Manager.Call.CallList != null && Manager.Call.CallList.Count > 0)
                    {
                        Call call = Manager.Call.GetCallWithId(callId);
                        if (call == null)
                            return;

                        DataWrapper dw = null;
                        DispatchThreadPjsipAsync(() =>
                        {
                            dw = Wrapper.GetCallInfo(callId) as DataWrapper;
                        }, false);

                        if (dw == null)
                            return;

                        // Lowercasing makes the match independent of the case the wrapper uses.
                        switch (dw.CallState.ToLower())
                        {
                            case "connecting":
                                call.CallState = CallState.Connecting;
                                call.IsActive = true;
                                break;

                            case "confirmed":
                                call.CallState = CallState.Confirmed;
                                call.IsActive = true;
                                // Confirmed also runs AnswerCall on the Call object, whatever the
                                // call's direction.
                                call.AnswerCall();
                                break;

                            // Disconnected stops the timer, marks the call inactive and deletes it
                            // from the softphone.
                            case "disconnctd":
                                call.CallState = CallState.Disconnected;
                                call.StopTimerCall();
                                call.IsActive = false;
                                call.Delete();
                                break;
                            case "early":
                                call.CallState = CallState.Early;
                                call.IsActive = true;
                                break;
                            // Calling leaves the Call unchanged but still reaches the log line
                            // after the switch.
                            case "calling":
                                break;
                            // Any other state name shows a blocking message box containing the raw
                            // state before the log line is written.
                            default:
                                System.Windows.Forms.MessageBox.Show("(state change) : Si ce message s'affiche, veuillez faire un screenshot et nous contacter (support@editeur.example ou 0100000000 choix 2) : " + dw.CallState);
                                break;
                        }
                        Manager.Console.SendMessage(LogLevel.Call, call.UniqId + " - L'appel : " + callId + " a changé de status en : " + dw.CallState, LogType.App);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions go to ExceptionDispatcher instead of propagating into the
                    // library's event.
                    new ExceptionDispatcher(ex);
                }
            }
        }

        /// <summary>
        /// Sender carries a MediaStateInfo holding the call id and a numeric state cast to
        /// MediaState. A null sender, a sender of another type or an unknown call id is logged and
        /// ignored.
        /// </summary>
        private void Wrapper_OnMediaStateChange(object sender, EventArgs e)
        {
            lock (this)
            {
                try
                {
                    if (sender == null)
                    {
                        Manager.Console.SendMessage(LogLevel.Error, "Une erreur est présente dans le MEDIASTATECHANGE, sender est null", LogType.App);
                        return;
                    }
                    MediaStateInfo mediaStateInfo = (sender as MediaStateInfo);
                    if (mediaStateInfo == null)
                    {
                        Manager.Console.SendMessage(LogLevel.Error, "Media state info is null", LogType.Sip);
                        return;
                    }

                    int callId = mediaStateInfo.callId;
                    MediaState state = (MediaState)mediaStateInfo.state;

                    Call call = Manager.Call.GetCallWithId(callId);
                    if (call == null)
                    {
                        Manager.Console.SendMessage(LogLevel.Error, "Call object is null in OnCallStateChange", LogType.Sip);
                        return;
                    }
                    else
                    {
                        Manager.Console.SendMessage(LogLevel.Call, call.UniqId + " - CallId : " + callId + " Media state change to : " + state, LogType.App);
                    }
                    switch (state)
                    {
                        // Active media marks the call in communication. ActiveDtmf then retargets
                        // the keypad to the first call in communication in the list, which is not
                        // necessarily this one.
                        case MediaState.MediaActive:
                            call.IsInComunication = true;
                            ActiveDtmf();
                            break;
                        case MediaState.MediaNone:
                            call.IsInComunication = false;
                            break;
                        // A hold from either side sets Hold and clears IsInComunication.
                        case MediaState.MediaLocalHold:
                        case MediaState.MediaRemoteHold:
                            call.CallState = CallState.Hold;
                            call.IsInComunication = false;
                            break;
                        default:
                            break;
                    }
                }


                catch (Exception ex)
                {
                    new ExceptionDispatcher(ex);
                }
            }
        }

        /// <summary>
        /// Points MainPage.DtmfCall at the first call in Manager.Call.CallList that has
        /// IsInComunication set. With no such call the previous target stays. Errors, such as a
        /// null CallList, are only logged.
        /// </summary>
        public void ActiveDtmf()
        {
            try
            {
                Call firstActiveCallInCommunication = Manager.Call.CallList.FirstOrDefault(call => call.IsInComunication);
                if (firstActiveCallInCommunication == null)
                {
                    return;
                }
                else
                {
                    MainPage.DtmfCall = firstActiveCallInCommunication;
                    Manager.Console.SendMessage(LogLevel.Debug, "Dtmf enable on this call : " + firstActiveCallInCommunication.PjsipCallId, LogType.App);
                }
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Error, "Dtmf error : " + e, LogType.App);
            }

        }

        /// <summary>
        /// Feeds count fake inbound calls through OnIncomingCall with ids 0 to count-1, without
        /// touching the library. Each call is followed by a 50 ms delay, and a count of 0 or less
        /// creates none. For example, count 3 adds calls 0, 1 and 2 with 50 ms between each.
        /// </summary>
        public async Task GenerateRandomCalls(int count)
        {
            for (var i = 0; i < count; i++)
            {
                var dw = new DataWrapper();
                dw.CallId = i;
                dw.dorrivelCallId = Convert.ToString(i);
                this.OnIncomingCall(dw, false, isFakeCall: true);
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Builds and registers the softphone's Call for an incoming call. Real calls get their
        /// name and number from a synchronous GetCallInfo, and a null result drops the call; fake
        /// calls get fixed debug details. Auto-answered calls start Confirmed and in communication
        /// with no notification. Other calls start Early and get a notification chosen by
        /// PopupType: no flag for Normal, the flag set to true for AdvancedTransfer, and none
        /// otherwise.
        /// </summary>
        private void OnIncomingCall(DataWrapper sender, bool isAutoAnswer, bool isFakeCall = false)
        {
            try
            {
                DataWrapper dw = null;
                if (!isFakeCall)
                {
                    // When reached from the wrapper handlers this runs on the main window's
                    // dispatcher, so the UI waits here up to six seconds for the library.
                    DispatchThreadPjsipAsync(() =>
                    {
                        dw = this.Wrapper.GetCallInfo(sender.CallId) as DataWrapper;
                    }, false);
                }
                else
                {
                    dw = new DataWrapper()
                    {
                        CallId = sender.CallId,
                        Name = "debug test",
                        Number = "00000000"
                    };
                }

                if (dw == null)
                    return;

                // TbCallId falls back to an empty string when the wrapper gave no dorrivelCallId.
                // The timer starts before the call is added to Manager.Call.
                Call call = new Call(sender.CallId)
                {
                    CallerName = dw?.Name,
                    CallerNumber = dw?.Number,
                    IsActive = true,
                    IsAutoAnswer = isAutoAnswer,
                    CallDirection = CallDirection.Inbound,
                    CallState = isAutoAnswer ? CallState.Confirmed : CallState.Early,
                    IsInComunication = isAutoAnswer,
                    TbCallId = sender.dorrivelCallId != null ? sender.dorrivelCallId : ""
                };
                call.StartTimerCall();

                if (Manager.Config?.PopupType != null && Manager.Config.PopupType == PopupType.Normal && !isAutoAnswer)
                {
                    Manager.Notification.AddNotification(call);
                }
                else if (Manager.Config?.PopupType == PopupType.AdvancedTransfer && !isAutoAnswer)
                {
                    Manager.Notification.AddNotification(call, true);
                }

                Manager.Console.SendMessage(LogLevel.Call, "[" + call.UniqId + "] - A new call incoming " + dw?.Number + call.ToString(), LogType.App);

                Manager.Call.AddCall(call);
            }
            catch (Exception e)
            {
                // Only the stack trace is logged, not the exception message.
                Manager.Console.SendMessage(LogLevel.Error, e.StackTrace, LogType.App);
            }
        }


        /// <summary>
        /// Builds the user agent from the assembly version and from the OS caption and version read
        /// through WMI. It then starts the library on a dispatched thread without waiting, and
        /// Init, Run and CreateAccount run in that order on that thread. The "runing" log line is
        /// written right after the dispatch, before any of them finish.
        /// </summary>
        public void InitPjsip()
        {
            try
            {
                ManagementObjectSearcher query = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                ManagementObject win = query.Get().Cast<ManagementObject>().FirstOrDefault();
                // If WMI returns no object, both values are null and concatenate as empty text.
                var nameOS = win?.Properties["Caption"].Value.ToString();
                var build = win?.Properties["Version"].Value.ToString();

                var softphoneVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                String userAgent = "TbPhone/" + softphoneVersion + "/" + nameOS + " (" + build + ")";
                // For example, "Microsoft Windows Professional" inside the string becomes "Win
                // Pro".
                userAgent = FormatUserAgent(userAgent);
                // Truncation happens after shortening and keeps the first 48 characters, so a
                // 60-character string loses its last 12.
                userAgent = userAgent.Substring(0, userAgent.Length > 48 ? 48 : userAgent.Length);

                DispatchThreadPjsipAsync(() =>
                {
                    Manager.Console.SendMessage(LogLevel.Info, "Init Pjsip", LogType.Sip);
                    // Passes the UI dispatcher thread's name along with the configured account,
                    // proxy, port, AGC and transport settings.
                    Wrapper.Init(Manager.Config.Username_zoiper, Manager.Config.PasswordProvisioning, Manager.Config.SipDomaine, Manager.Config.SipProxy, Manager.Config.Port, userAgent ,Manager.Config.EnableAgc ,Application.Current.Dispatcher.Thread.Name, Manager.Config.TransportPort);
                    Manager.Console.SendMessage(LogLevel.Info, "Init done", LogType.Sip);
                    Manager.Console.SendMessage(LogLevel.Info, "Start Pjsip", LogType.Sip);
                    Wrapper.Run();
                    Manager.Console.SendMessage(LogLevel.Info, "Pjsip started", LogType.Sip);
                    Manager.Console.SendMessage(LogLevel.Info, "Try register user", LogType.User);
                    Wrapper.CreateAccount();
                    Manager.Console.SendMessage(LogLevel.Info, "Registered", LogType.User);
                });
                Manager.Console.SendMessage(LogLevel.Debug, "Pjsip is runing", LogType.Sip);
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Error, "Init pjsip failed : " + e, LogType.Sip);
            }
        }

        /// <summary>
        /// The query runs on the dispatch thread, not the caller's thread. False is returned if no
        /// answer arrives within six seconds.
        /// </summary>
        public bool LibIsThreadRegistered()
        {
            bool isRegistered = false;
            DispatchThreadPjsipAsync(() =>
            {
                isRegistered = Convert.ToBoolean(Wrapper.LibIsThreadRegistered());
            }, false);
            return isRegistered;
        }

        /// <summary>
        /// Returns null when the wrapper's result isn't a List&lt;DataWrapper&gt; or when the
        /// six-second wait ends first.
        /// </summary>
        public List<DataWrapper> GetActiveCallsPjsip()
        {
            List<DataWrapper> callList = null;
            DispatchThreadPjsipAsync(() =>
            {
                callList = Wrapper.GetActiveCalls() as List<DataWrapper>;
            }, false);
            return callList;
        }

        /// <summary>
        /// Deletes softphone calls whose PJSIP id is absent from PJSIP's active calls. Calls that
        /// are already deleted are skipped, and nothing is deleted when PJSIP's list can't be read.
        /// </summary>
        public void SyncPjsipCallAndSoftphoneCall()
        {
            List<DataWrapper> callListFromPjsip = GetActiveCallsPjsip();
            if (callListFromPjsip == null)
                return;
            foreach (Call callFromSoftphone in Manager.Call.CallList)
            {
                bool isInPjsip = false;
                foreach (DataWrapper callPjsip in callListFromPjsip)
                {
                    if (callFromSoftphone.PjsipCallId == callPjsip.CallId)
                    {
                        isInPjsip = true;
                    }
                }
                if (!isInPjsip && !callFromSoftphone.m_deleted)
                {
                    callFromSoftphone.Delete();
                    Manager.Console.SendMessage(LogLevel.Error, "GhostCall delected from softphone, remove it", LogType.Call);
                }
            }
        }

        /// <summary>
        /// Shortens edition words in both French and English spellings; for example, "Windows
        /// Famille" becomes "Win Fam". On any exception it logs the error and returns "Error",
        /// which then becomes the user agent.
        /// </summary>
        private String FormatUserAgent(String fullStrUserAgent)
        {
            try
            {
                String shortened = fullStrUserAgent.Replace("Microsoft ", "");
                shortened = shortened.Replace("Windows", "Win");
                if (shortened.Contains("Professionnel"))
                {
                    shortened = shortened.Replace("Professionnel", "Pro");
                }
                if (shortened.Contains("Professional"))
                {
                    shortened = shortened.Replace("Professional", "Pro");
                }
                if (shortened.Contains("Entreprise"))
                {
                    shortened = shortened.Replace("Entreprise", "Ent");
                }
                if (shortened.Contains("Enterprise"))
                {
                    shortened = shortened.Replace("Enterprise", "Ent");
                }
                if (shortened.Contains("Famille"))
                {
                    shortened = shortened.Replace("Famille", "Fam");
                }
                if (shortened.Contains("Famille"))
                {
                    shortened = shortened.Replace("Famille", "Fam");
                }
                return shortened;
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Error,"Error durint format user agent string : " + e.StackTrace, LogType.App);
                return "Error";
            }
        }

        /// <summary>
        /// Sends the given SIP status for the call, and the default 487 rejects it. Only a zero
        /// wrapper result with code 200 marks the call Confirmed, in communication and inbound, and
        /// holds every other call. Nothing is sent when the softphone's call list is empty, and the
        /// work runs without waiting.
        /// </summary>
        public void Answer(Call call, int code = 487)
        {
            try
            {
                if (Manager.Call.CallList.Count == 0)
                    return;

                DispatchThreadPjsipAsync(() =>
                {
                    if (Wrapper.Answer(call.PjsipCallId, code) != 0)
                        return;

                    if (code != 200)
                        return;

                    call.IsActive = true;
                    call.CallDirection = CallDirection.Inbound;
                    call.CallState = CallState.Confirmed;
                    call.IsInComunication = true;
                    call.IsAutoAnswer = false;
                    // This runs inside the dispatched thread, so CallHoldAllExcept calls the
                    // wrapper from a registered thread.
                    CallHoldAllExcept(call.PjsipCallId);

                    Manager.Console.SendMessage(LogLevel.Call, call.UniqId + " - Call id : " + call.PjsipCallId + " has been answered.", LogType.App);
                });
            }
            catch (Exception ex)
            {
                Manager.Console.SendMessage(LogLevel.Error, ex.ToString(), LogType.App);
            }
        }

        /// <summary>
        /// Dialing stops only when a configured device is missing and both defaults are null; for
        /// example, a null InputDevice with DefautOutput set still dials. The library call runs on
        /// a dispatched thread without waiting. A -1 id leaves call null. Otherwise other calls are
        /// held, and the new Outbound Call, starting Early, is added and selected.
        /// </summary>
        public Call MakeCall(string number)
        {
            try
            {
                if (Manager.Config.InputDevice == null || Manager.Config.OutputDevice == null)
                {
                    if (Manager.Config.DefautOutput == null && Manager.Config.DefautInput == null) {
                        Manager.Console.SendMessage(LogLevel.Error, "Aucun microphone est disponible, c'est donc impossible de passer un appel", LogType.App);
                        return null;
                    }
                    
                }

                Call call = null;
                DispatchThreadPjsipAsync(() =>
                {
                    int callId = Wrapper.MakeCall(number);
                    if (callId == -1)
                    {
                        call = null;
                        return;
                    }
                    else
                    {
                        CallHoldAllExcept(callId);
                        call = new Call(callId)
                        {
                            CallerNumber = number,
                            IsActive = true,
                            CallDirection = CallDirection.Outbound,
                            CallerName = "Aucun nom",
                            CallState = CallState.Early,
                            IsInComunication = false,
                            IsAutoAnswer = false
                        };
                        call.StartTimerCall();
                        // Invoke is synchronous, so the worker waits for the UI to add and select
                        // the call.
                        MainWindow.m_mainWindow.Dispatcher.Invoke(() =>
                        {
                            Manager.Call.AddCall(call);
                            MainWindow.m_mainPage.SelectCallInListview(call);
                        });
                    }
                });
                Manager.Console.SendMessage(LogLevel.Call, call.UniqId + " - L'appel : " + call.PjsipCallId + " a été lancé vers le numero : " + number, LogType.App);
                return call;
            }
            catch (Exception ex)
            {
                Manager.Console.SendMessage(LogLevel.Error, ex.ToString(), LogType.App);
                return null;
            }
        }

        /// <summary>
        /// Waits up to six seconds for the transfer to the given number and ignores the wrapper's
        /// result.
        /// </summary>
        public void Transfer(Call call, string numero)
        {
            DispatchThreadPjsipAsync(() =>
            {
                Wrapper.TransferTo(call.PjsipCallId, numero);
            }, false);
        }

        /// <summary>
        /// Passes both PJSIP ids and call1's TbCallId to the wrapper and returns without waiting.
        /// The ids are logged at Error level first.
        /// </summary>
        public void BlindTransfer(Call call1, Call call2)
        {
            Manager.Console.SendMessage(LogLevel.Error, "Call1.relatedCallId  = " + call1.TbCallId + "; Call2.relatedCallId = " + call2.TbCallId, LogType.App);
            DispatchThreadPjsipAsync(() =>
            {
                Wrapper.BlindTransfer(call1.PjsipCallId, call2.PjsipCallId, call1.TbCallId);
            });
        }

        /// <summary>
        /// Sends only when the call is active and in communication. The send runs without waiting,
        /// so the log line records the request, not its delivery.
        /// </summary>
        public void Dtmf(Call call, string str)
        {
            try
            {
                if (call == null || !call.IsActive || !call.IsInComunication)
                    return;

                DispatchThreadPjsipAsync(() =>
                {
                    Wrapper.DTMF(call.PjsipCallId, str);
                });

                Manager.Console.SendMessage(LogLevel.Call, "La touche dtmf : " + str + " a été envoyé au callId : " + call.PjsipCallId, LogType.App);
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Error, "Une erreur a eu lieu pendant l'envoi DTMF : " + e.StackTrace, LogType.App);
            }
        }

        /// <summary>
        /// Skips null or inactive calls, and the hang-up runs without waiting. A non-zero wrapper
        /// result still deletes the call locally but leaves its state, timer and flags untouched.
        /// Success marks the call Disconnected, stops the timer, clears its flags and then deletes
        /// it.
        /// </summary>
        public void EndCall(Call call)
        {
            try
            {
                if (call == null || !call.IsActive)
                    return;
                DispatchThreadPjsipAsync(() =>
                {
                    int result = Wrapper.EndCall(call.PjsipCallId);
                    if (result != 0)
                    {
                        Manager.Console.SendMessage(LogLevel.Debug, "Une erreur lors de la fermeture de l'appel : " + call.PjsipCallId + " s'est produite, error code : " + result, LogType.App);
                        call.Delete();
                        Manager.Console.SendMessage(LogLevel.Debug, "L'appel est supprimé : " + call.PjsipCallId, LogType.App);

                        return;
                    }

                    Manager.Console.SendMessage(LogLevel.Call, call.UniqId + " - L'appel : " + call.PjsipCallId + " a été terminé", LogType.App);
                    call.CallState = CallState.Disconnected;
                    call.StopTimerCall();
                    call.IsActive = false;
                    call.IsInComunication = false;
                    call.Delete();
                });
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Error, e.ToString(), LogType.App);
            }
        }

        /// <summary>
        /// Waits up to six seconds for the library to end every call, then clears
        /// Manager.Call.CallList synchronously on the application dispatcher. Calls are removed by
        /// clearing the list, not through Call.Delete.
        /// </summary>
        public void EndAllCall()
        {
            try
            {
                Manager.Console.SendMessage(LogLevel.Call, "Tous les appels sont terminé", LogType.App);
                DispatchThreadPjsipAsync(() =>
                {
                    Wrapper.EndAllCall();
                }, false);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Manager.Call.CallList.Clear();
                });
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Error, e.ToString(), LogType.App);
            }
        }

        /// <summary>
        /// Locally marks as Hold every other call that is active, Confirmed and in communication,
        /// then asks the library to hold all calls except callId. With createThread false the
        /// wrapper is called on the current thread, which in this class is a dispatched thread or a
        /// wrapper event handler; true dispatches it without waiting. For example, with call 1
        /// Confirmed and talking, call 2 Early, and callId 3, only call 1 goes on Hold.
        /// </summary>
        public void CallHoldAllExcept(int callId, bool createThread = false)
        {
            try
            {
                foreach (Call call in Manager.Call.CallList)
                {
                    if (call.PjsipCallId != callId && call.IsActive && call.CallState == CallState.Confirmed && call.IsInComunication && call.CallState != CallState.Hold)
                    {
                        call.CallState = CallState.Hold;
                        call.IsInComunication = false;
                    }
                }

                // The log line is prefixed with the kept call's UniqId only when the softphone
                // knows that id.
                Manager.Console.SendMessage(LogLevel.Call, Manager.Call.GetCallWithId(callId) != null ? Manager.Call.GetCallWithId(callId).UniqId + " - Tous les appels sont mis en pause sauf : " + callId : " - Tous les appels sont mis en pause sauf : " + callId, LogType.App);
                if (createThread)
                {
                    DispatchThreadPjsipAsync(() =>
                    {
                        Wrapper.Call_hold_all_except(callId);
                    });
                }
                else
                {
                    Wrapper.Call_hold_all_except(callId);
                }
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Error, e.ToString(), LogType.App);
            }
        }

        /// <summary>
        /// Hands the library the PJSIP ids of the configured output and input devices, without
        /// waiting, using -1 for a device that is unset or not connected. The volumes then go
        /// through the property setters, each of which waits. Each volume defaults to 0.5, sent as
        /// 50, when none is configured.
        /// </summary>
        public void SetSoundDevice()
        {
            try
            {
                Manager.Console.SendMessage(LogLevel.Debug, "Les nouveau devices definie dans pjsip sont : " +
                    "\n Input : " + Manager.Config?.InputDevice?.m_name +
                    "\nOutput : " + Manager.Config?.OutputDevice?.m_name +
                    "\nRinging : " + Manager.Config?.RingingDevice?.m_name, LogType.App);
                DispatchThreadPjsipAsync(() =>
                {
                    this.Wrapper.SetAudioDevice(Manager.Config.OutputDevice != null ? (Manager.Config.OutputDevice.m_isConnected ? Manager.Config.OutputDevice.m_idPjsip : -1) : -1, Manager.Config.InputDevice != null ? (Manager.Config.InputDevice.m_isConnected ? Manager.Config.InputDevice.m_idPjsip : -1) : -1);
                });

                VolumeInput = Manager.Config?.InputVolume != null ? Manager.Config.InputVolume.Value : 0.5f;
                VolumeOutput = Manager.Config?.OutputVolume != null ? Manager.Config.OutputVolume.Value : 0.5f;
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Error, e.ToString(), LogType.App);
            }
        }

        /// <summary>
        /// Requests a hold for an active call without waiting and leaves CallState unchanged.
        /// Wrapper_OnMediaStateChange sets Hold once a hold media state is reported.
        /// </summary>
        public void CallHold(Call call)
        {
            try
            {
                if (!call.IsActive)
                    return;
                Manager.Console.SendMessage(LogLevel.Call, call.UniqId + " - L'appel : " + call.PjsipCallId + " a été mis en pause.", LogType.App);
                DispatchThreadPjsipAsync(() =>
                {
                    Wrapper.Call_Hold(call.PjsipCallId);
                });
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Error, e.ToString(), LogType.App);
            }
        }

        /// <summary>
        /// Holds every other call first and waits for that to finish, then sends the re-INVITE for
        /// this call without waiting. Both steps run on dispatched threads, so the wrapper call
        /// inside CallHoldAllExcept comes from a registered thread.
        /// </summary>
        public void ReInvite(Call call)
        {
            try
            {
                DispatchThreadPjsipAsync(() =>
                {
                    CallHoldAllExcept(call.PjsipCallId);
                }, false);
                DispatchThreadPjsipAsync(() =>
                {
                    Wrapper.Call_ReInvite(call.PjsipCallId);
                });
                Manager.Console.SendMessage(LogLevel.Call, call.UniqId + " - Call : " + call.PjsipCallId + " is answer", LogType.App);
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Error, e.ToString(), LogType.App);
            }
        }

        /// <summary>
        /// Runs only once until Initialize resets m_disposedValue. The event handlers are removed
        /// first so no further library events reach the engine. Shutdown is then dispatched without
        /// waiting, so IsConnected and IsInitialized turn false before the library has stopped.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (this.m_disposedValue)
                return;

            // Keeps Wrapper reachable for the garbage collector up to this point.
            GC.KeepAlive(Wrapper);

            //EVENTS
            Wrapper.OnIncomingCall -= Wrapper_OnIncomingCall;
            Wrapper.OnIncomingCallForced -= Wrapper_OnIncomingCallForced;
            Wrapper.OnCallStateChange -= Wrapper_OnCallStateChange;
            Wrapper.OnMediaStateChange -= Wrapper_OnMediaStateChange;

            DispatchThreadPjsipAsync(() =>
            {
                Wrapper.Shutdown();
            });
            Managers.Manager.IsConnected = false;
            Managers.Manager.Console.SendMessage(LogLevel.Info, "Pjsip a été férmé.", LogType.App);

            this.IsInitialized = false;
            this.m_disposedValue = true;
        }

        /// <summary>
        /// GC.SuppressFinalize tells the runtime that no finalizer needs to run for this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
