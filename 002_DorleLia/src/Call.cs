/*
 * Models one telephone call for a WPF view: it holds caller details, call state, timers and
 * display values, and raises PropertyChanged so bound controls refresh. Setting CallState queues
 * work on the main window's dispatcher to pick a state icon and a border brush. StartTimerCall
 * records a start time, and a one-second timer then rewrites CallTimer as hh:mm:ss. Delete marks
 * the call, raises CallDeleted, waits a configured delay on the UI dispatcher, asks the call
 * manager to remove the call and then disposes it, which stops timer ticks and drops every
 * PropertyChanged subscriber.
 */
using System;
using System.Windows.Media;
using System.Windows;
using DorleLia.Constantes;
using DorleLia.Tools;
using DorleLia.Managers;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorleLia
{
    /// <summary>
    /// Notifications go through OnPropertyChanged, but IsActive, IsHold, TbCallId and the other
    /// auto-properties change silently, and IsSelected notifies only through BorderTickness.
    /// </summary>
    public class Call : INotifyPropertyChanged, IDisposable
    {
        #region Events
        public delegate void CallDeletedHandler(Call c, EventArgs e);
        /// <summary>
        /// Raised by Delete at most once per instance, before the delayed removal from the call
        /// list.
        /// </summary>
        public event CallDeletedHandler CallDeleted;
        public delegate void CallAnswerHandler(Call c, EventArgs e);
        /// <summary>
        /// Raised by AnswerCall; this class does nothing else to answer the call.
        /// </summary>
        public event CallAnswerHandler CallAnswer;
        #endregion

        #region Attributes
        /// <summary>
        /// Created in the constructor with a 1000 ms interval but started only by StartTimerCall;
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so CallTimer changes are
        /// announced off the UI thread.
        /// </summary>
        private System.Timers.Timer m_timerCall;
        private Brush m_borderColor;
        private Thickness m_borderTickness;
        /// <summary>
        /// Guard for Delete, set before CallDeleted is raised so a handler that calls Delete again
        /// returns at once.
        /// </summary>
        public bool m_deleted;
        private string m_callTimer = "00:00:00";
        /// <summary>
        /// The hold and ringing strings keep their "00:00:00" start until something outside this
        /// class sets them; only m_callTimer is driven by the timer.
        /// </summary>
        private string m_callTimerHold = "00:00:00";
        private string m_callTimerRinging = "00:00:00";
        private int m_pjsipCallId;

        private String m_tbCallId;
        private String m_uId;
        private CallState m_callState;
        private string m_dialHistory;
        private bool m_disposedValue;
        private bool m_isSelected;
        private string m_nameCaller;
        private Visibility m_nameIsVisible;
        private string m_numberCaller;
        private double m_numberFontSize;
        /// <summary>
        /// Holds its default value until StartTimerCall sets it, which is also when the timer
        /// starts, so ticks never measure from that default.
        /// </summary>
        private DateTime m_startedDateCall;
        private BitmapImage m_stateCallImg;
        #endregion

        #region Constructors
        /// <summary>
        /// Starts with a red border of thickness 1 and a number font size of 11; the font change
        /// raises PropertyChanged before anyone can have subscribed.
        /// </summary>
        public Call(int callId)
        {
            DateCreatedCall = DateTime.Now;
            NumberFontSize = 11;
            m_pjsipCallId = callId;
            m_borderTickness = new Thickness(1, 1, 1, 1);
            m_borderColor = new SolidColorBrush(Colors.Red);
            m_uId = UIDGenerator.WebHash();
            m_timerCall = new System.Timers.Timer();
            m_timerCall.Interval = 1000;
            m_timerCall.Elapsed += TimerCall_Elapsed;

        }

        /// <summary>
        /// Sends a synchronous request through Manager.Comhub, reads the reply as dynamic JSON and,
        /// for each item in its data array, deserializes a DialPlanEntry and writes its extension
        /// to the console; nothing is kept on the call.
        /// </summary>
        public void LoadDialPlan()
        {
            var result = Manager.Comhub.ExecRequest("settings/dialplan/get");

            dynamic dialPlan = JsonConvert.DeserializeObject(result);

            foreach (var entry in dialPlan.data)
            {
                Console.WriteLine(JsonConvert.DeserializeObject<DialPlanEntry>(entry.ToString()).extension);
            }
        }

        /// <summary>
        /// Only extension is mapped, so Json.NET ignores any other fields of a dial plan entry.
        /// </summary>
        public class DialPlanEntry
        {
            public String extension { get; set; }
        }
        #endregion

        #region Events
        /// <summary>
        /// Elapsed time is measured from m_startedDateCall; for example, a start at 10:00:00 and a
        /// tick at 11:02:05 give a 1:02:05 span and the text "01:02:05".
        /// </summary>
        private void TimerCall_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            TimeSpan callDuration = DateTime.Now - m_startedDateCall;

            CallTimer = callDuration.Hours.ToString("d2") + ":" + callDuration.Minutes.ToString("d2") + ":";
            CallTimer += callDuration.Seconds.ToString("d2");
        }
        #endregion

        #region Props
        /// <summary>
        /// An empty string or the placeholder itself stores the placeholder, collapses NameIsEmpty
        /// and enlarges the number to 14; a later real name does not restore either, and null is
        /// stored as is.
        /// </summary>
        public string CallerName
        {
            get { return m_nameCaller; }

            set
            {
                m_nameCaller = value;
                if (value == "Aucun nom" || value == string.Empty)
                {
                    m_nameCaller = "Aucun nom";
                    NameIsEmpty = Visibility.Collapsed;
                    NumberFontSize = 14;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("CallerName"));
            }
        }
        public String CallerNumber
        {
            get { return m_numberCaller; }

            set
            {
                m_numberCaller = value;
                OnPropertyChanged(new PropertyChangedEventArgs("CallerNumber"));

            }
        }
        public String CallTimer
        {
            get { return m_callTimer; }

            set
            {
                m_callTimer = value;
                OnPropertyChanged(new PropertyChangedEventArgs("CallTimer"));
            }
        }
        public int PjsipCallId
        {
            get { return m_pjsipCallId; }

            set
            {
                m_pjsipCallId = value;
                OnPropertyChanged(new PropertyChangedEventArgs("PjsipCallId"));
            }
        }
        public string CallTimerHold
        {
            get { return m_callTimerHold; }

            set
            {
                m_callTimerHold = value;
                OnPropertyChanged(new PropertyChangedEventArgs("CallTimerHold"));
            }
        }

        public string CallTimerRinging
        {
            get { return m_callTimerRinging; }

            set
            {
                m_callTimerRinging = value;
                OnPropertyChanged(new PropertyChangedEventArgs("CallTimerRinging"));
            }
        }

        public bool IsActive { get; set; }
        public bool IsHold { get; set; }

        /// <summary>
        /// Hold sets IsHold to true, and no other state clears it. The icon and border updates are
        /// queued on the dispatcher, so they finish after this setter has returned and after its
        /// PropertyChanged is raised.
        /// </summary>
        public CallState CallState
        {
            get { return m_callState; }

            set
            {
                m_callState = value;

                if (value == CallState.Hold)
                    IsHold = true;

                ChangeStateImage(value);
                ChangeColorBorderItem(value);
                OnPropertyChanged(new PropertyChangedEventArgs("CallState"));
            }
        }
        public Brush BorderColor
        {
            get { return m_borderColor; }

            set
            {
                m_borderColor = value;
                OnPropertyChanged(new PropertyChangedEventArgs("BorderColor"));
            }
        }
        public Visibility NameIsEmpty
        {
            get { return m_nameIsVisible; }

            set
            {
                m_nameIsVisible = value;
                OnPropertyChanged(new PropertyChangedEventArgs("NameIsEmpty"));
            }
        }
        public Thickness BorderTickness
        {
            get { return m_borderTickness; }

            set
            {
                m_borderTickness = value;
                OnPropertyChanged(new PropertyChangedEventArgs("BorderTickness"));
            }
        }
        public double NumberFontSize
        {
            get { return m_numberFontSize; }

            set
            {
                m_numberFontSize = value;
                OnPropertyChanged(new PropertyChangedEventArgs("NumberFontSize"));
            }
        }
        public DateTime DateCreatedCall { get; set; }
        public BitmapImage StateCallImg
        {
            get { return m_stateCallImg; }

            set
            {
                m_stateCallImg = value;
                OnPropertyChanged(new PropertyChangedEventArgs("StateCallImg"));
            }
        }
        public string UniqId { get { return m_uId; } }

        public CallDirection CallDirection { get; set; }
        public bool IsAutoAnswer { get; set; }

        /// <summary>
        /// Selection shows as a border of 2 instead of 1; only BorderTickness raises a
        /// notification, not IsSelected.
        /// </summary>
        public bool IsSelected
        {
            get { return m_isSelected; }

            set
            {
                m_isSelected = value;
                BorderTickness = m_isSelected == true ? new Thickness(2, 2, 2, 2) : new Thickness(1, 1, 1, 1);
            }
        }
        public bool IsInComunication { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// From shows "Me" only when CallerNumber is the empty string; a null number concatenates
        /// as nothing. From and To both come from CallerNumber.
        /// </summary>
        public override string ToString()
        {
            return
                "\nCallId: " + UniqId +
                "\nPjsipCallId: " + PjsipCallId +
                "\nTbCallId: " + TbCallId +
                "\nFrom: " + (CallerNumber != "" ? CallerNumber : "Me") +
                "\nTo: " + CallerNumber +
                "\nTime: " + CallTimer;
        }
        public string DialHistory
        {
            get { return m_dialHistory; }

            set
            {
                m_dialHistory = value;
                OnPropertyChanged(new PropertyChangedEventArgs("DialHistory"));
            }
        }
        /// <summary>
        /// Unlike most setters here, this one raises no PropertyChanged.
        /// </summary>
        public string TbCallId
        {
            get { return m_tbCallId; }

            set
            {
                m_tbCallId = value;
            }
        }

        #endregion

        #region Functions
        /// <summary>
        /// After Dispose, PropertyChanged is null, so this becomes a no-op.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        /// <summary>
        /// Calling this again resets the start time, so the display restarts from zero; the first
        /// tick comes about one second later.
        /// </summary>
        public void StartTimerCall()
        {
            m_startedDateCall = DateTime.Now;
            m_timerCall.Start();
        }

        /// <summary>
        /// Stopping leaves CallTimer at its last value; any exception is logged, not rethrown.
        /// </summary>
        public void StopTimerCall()
        {
            try
            {
                m_timerCall.Stop();
            }
            catch (Exception ex)
            {
                Manager.Console.SendMessage(LogLevel.Error, ex.ToString(), LogType.App);
            }
        }

        
        /// <summary>
        /// CallDeleted is raised on the caller's thread; removal happens later on the UI thread
        /// after Manager.Config.TimeToDeleteOldCall. A failed removal is logged, and Dispose runs
        /// in the finally block either way.
        /// </summary>
        public async void Delete()
        {
            if (m_deleted == true)
                return;

            m_deleted = true;
            CallDeleted?.Invoke(this, new EventArgs());
            await MainWindow.m_mainWindow.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await Task.Delay(Manager.Config.TimeToDeleteOldCall);
                    Manager.Call.RemoveCall(this);
                }
                catch (Exception ex)
                {
                    Manager.Console.SendMessage(LogLevel.Error, "Impossible de supprimer l'appel dans la liste d'appel : " + ex.ToString(), LogType.Prov);
                }
                finally
                {
                    Dispose();
                }
            });
        }

        /// <summary>
        /// Runs on the UI thread and leaves the icon unchanged when IsActive is not true. Outbound
        /// and auto-answered calls get the "out" icons; inbound calls get the "in" ones, and
        /// Disconnected uses one icon for both.
        /// </summary>
        private async void ChangeStateImage(CallState state)
        {
            await MainWindow.m_mainWindow.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    if (IsActive != true)
                        return;

                    BitmapImage image = new BitmapImage();
                    Uri uri = null;

                    image.BeginInit();

                    switch (state)
                    {
                        case CallState.Early: uri = (CallDirection == CallDirection.Outbound || IsAutoAnswer) ? new Uri("pack://application:,,,/DorleLia;component/Resources/outringing.png") : new Uri("pack://application:,,,/DorleLia;component/Resources/inringing.png"); break;
                        case CallState.Confirmed: uri = (CallDirection == CallDirection.Outbound || IsAutoAnswer) ? new Uri("pack://application:,,,/DorleLia;component/Resources/outanswered.png") : new Uri("pack://application:,,,/DorleLia;component/Resources/inanswered.png"); break;
                        case CallState.Connecting: uri = (CallDirection == CallDirection.Outbound || IsAutoAnswer) ? new Uri("pack://application:,,,/DorleLia;component/Resources/outringing.png") : new Uri("pack://application:,,,/DorleLia;component/Resources/inringing.png"); break;
                        case CallState.Hold: uri = (CallDirection == CallDirection.Outbound || IsAutoAnswer) ? new Uri("pack://application:,,,/DorleLia;component/Resources/outhold.png") : new Uri("pack://application:,,,/DorleLia;component/Resources/inhold.png"); break;
                        case CallState.Disconnected: uri = new Uri("pack://application:,,,/DorleLia;component/Resources/hangup.png"); break;
                    }

                    // For a state with no case, uri stays null; EndInit then throws, the error is
                    // logged and the previous icon stays.
                    image.UriSource = uri;
                    image.EndInit();
                    // Freezing makes the finished image read-only, so it can be shared with
                    // bindings on other threads.
                    image.Freeze();
                    StateCallImg = image;
                }
                catch (Exception e)
                {
                    Manager.Console.SendMessage(LogLevel.Error, e.ToString(), LogType.Call);
                }
            });
        }

        public void AnswerCall()
        {
            CallAnswer?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Converts the ColorApp value for the state into a brush on the UI thread. Early and
        /// Connecting share one colour, a state with no case keeps the current brush, and
        /// conversion errors are logged.
        /// </summary>
        private async void ChangeColorBorderItem(CallState state)
        {
            await MainWindow.m_mainWindow.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    switch (state)
                    {
                        case CallState.Early: BorderColor = (SolidColorBrush)new BrushConverter().ConvertFrom(ColorApp.CONNECTING); break;
                        case CallState.Confirmed: BorderColor = (SolidColorBrush)new BrushConverter().ConvertFrom(ColorApp.CALL); break;
                        case CallState.Connecting: BorderColor = (SolidColorBrush)new BrushConverter().ConvertFrom(ColorApp.CONNECTING); break;
                        case CallState.Hold: BorderColor = (SolidColorBrush)new BrushConverter().ConvertFrom(ColorApp.PAUSE); break;
                        case CallState.Disconnected: BorderColor = (SolidColorBrush)new BrushConverter().ConvertFrom(ColorApp.HANGUP); break;
                    }
                }
                catch (Exception ex)
                {
                    Manager.Console.SendMessage(LogLevel.Error, ex.ToString(), LogType.Call);
                }
            });
        }

        /// <summary>
        /// m_disposedValue makes repeat calls no-ops. Unhooking and disposing the timer stops
        /// CallTimer updates, and clearing PropertyChanged detaches bindings so later setters
        /// notify no one.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposedValue)
            {
                if (disposing)
                {
                    m_timerCall.Elapsed -= TimerCall_Elapsed;
                    m_timerCall.Dispose();
                    m_borderColor = null;
                    m_stateCallImg = null;
                    PropertyChanged = null;
                }

                m_disposedValue = true;
            }
        }

        /// <summary>
        /// Called from the finally block in Delete, so a deleted call is always disposed once its
        /// delayed removal has run.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }
        #endregion
    }
}
