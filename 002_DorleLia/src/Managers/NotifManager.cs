/*
 * Keeps a bounded column of incoming-call popup windows above the bottom-right corner of the
 * primary work area. Initialize must run first: it creates the popup list, reads the main window's
 * DPI factors and fixes the anchor point. AddNotification drops the oldest popup once five are
 * shown. It opens the new one hidden, and RefreshList then lays out every popup upward from the
 * anchor in list order. RemoveNotification closes one popup and lays the rest out again. Dispose
 * closes every popup and drops the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DorleLia.Exceptions;
using DorleLia.Pages;
using DorleLia.Popups;
using DorleLia.Tools;
using System.Windows.Media;

namespace DorleLia.Managers
{
    public class NotifManager : Singleton<NotifManager>
    {
        #region Variable

        /// <summary>
        /// Maximum number of popups shown at once.
        /// </summary>
        private int m_limitSize = 5;
        private Point m_initialPosition;
        private List<CallIncomingPopup> m_notifList;

        /// <summary>
        /// Device-pixels-per-unit factors (e.g. 1.25 at 120 DPI); they are only logged, and
        /// positions are computed in unscaled WPF units.
        /// </summary>
        private double m_thisDpiWidthFactor;
        private double m_thisDpiHeightFactor;

        private bool disposedValue;

        private static object m_objectLocker = new object();

        #endregion

        #region Accessor

        public List<CallIncomingPopup> NotifList
        {
            get { return m_notifList; }
            set { m_notifList = value; }
        }

        #endregion

        #region Private

        private void CalculateDpiFactors()
        {
            var window = Application.Current.MainWindow;

            // Needs the main window to be presented already, since PresentationSource.FromVisual
            // returns null for a window that is not.
            Matrix m = PresentationSource.FromVisual(window).CompositionTarget.TransformToDevice;
            m_thisDpiWidthFactor = m.M11;
            m_thisDpiHeightFactor = m.M22;
        }

        #endregion

        #region Public 

        public NotifManager Initialize()
        {
            // Init notif list 
            m_notifList = new List<CallIncomingPopup>();

            // notify manager initialized
            Manager.Console.SendMessage(LogLevel.Info, "Notification manager initialized", LogType.User);

            // Calculation factor zoom
            CalculateDpiFactors();
            // Initial position
            Manager.Console.SendMessage(LogLevel.Debug, "Initiale PrimaryScreenWidth : " + SystemParameters.PrimaryScreenWidth +
                "; PrimaryScreenHeight : " + SystemParameters.PrimaryScreenHeight, LogType.App);

            // The anchor sits 310 units left of the work area's right edge, on its bottom edge;
            // popups stack upward from there.
            m_initialPosition = new Point(SystemParameters.WorkArea.Right - 310d,
                SystemParameters.WorkArea.Bottom);

            this.IsInitialized = true;

            return this;
        }

        public void AddNotification(Call call, bool canTransfer = false)
        {
            try
            {
                // Check if the list have to be refrech or not ( Limit size )
                if (m_notifList.Count + 1 > m_limitSize)
                {
                    // Dispose the first popup
                    CallIncomingPopup notif = m_notifList.First<CallIncomingPopup>();
                    // Example: with five popups open, adding a sixth gives 5 + 1 > 5, so the
                    // oldest at index 0 is removed and closed, and the new one brings the count
                    // back to five.
                    m_notifList.Remove(notif);

                    notif.Dispose(true);
                }

                // New notif
                CallIncomingPopup popup = new CallIncomingPopup(call, canTransfer);
                // The popup stays on top without taking focus, and is kept collapsed until
                // RefreshList has positioned it.
                popup.Topmost = true;
                popup.ShowActivated = false;
                popup.Visibility = Visibility.Collapsed;
                popup.Show();

                // Add to list 
                m_notifList.Add(popup);

                Manager.Console.SendMessage(LogLevel.Info, call.UniqId + " | New call notification added", LogType.User);

                // Refresh Screen position of the list
                RefreshList();

            }
            catch (Exception e)
            {
                // Failures are passed to ExceptionDispatcher instead of propagating to the caller.
                new ExceptionDispatcher(e);
            }

        }

        public void RefreshList()
        {
            try
            {
                // place is 1-based, so even the first popup sits one full slot above the anchor.
                for (int place = 1; place < m_notifList.Count + 1; place++)
                {
                    CallIncomingPopup notif = m_notifList[place - 1];
                    notif.Left = m_initialPosition.X;
                    // Example: anchor Y 1040 and height 100 give tops of 930 for place 1 and 820
                    // for place 2, with the oldest popup lowest.
                    notif.Top = m_initialPosition.Y - (notif.Height + 10) * place;
                    notif.Visibility = Visibility.Visible;

                    Manager.Console.SendMessage(LogLevel.Debug,
                        "Popup " + place + " position left : " + notif.Left + "px; top : " + notif.Top + "px",
                    LogType.App);
                    Manager.Console.SendMessage(LogLevel.Debug,
                        "Zoom factor x : " + m_thisDpiWidthFactor + "; y : " + m_thisDpiHeightFactor,
                        LogType.App);
                }

                Manager.Console.SendMessage(LogLevel.Info, "Notification position updated", LogType.User);

            }
            catch (OperationCanceledException ex)
            {
                new ExceptionDispatcher(ex);
            }
            catch (Exception e)
            {
                new ExceptionDispatcher(e);
            }

        }

        public void RemoveNotification(CallIncomingPopup notif)
        {
            try
            {
                // Remove notif from list
                m_notifList.Remove(notif);

                // Close notif
                notif.Dispose(true);

                // Refresh position of the remaining popups
                RefreshList();

                Manager.Console.SendMessage(LogLevel.Info, "Notification removed", LogType.User);
            }
            catch (Exception e)
            {
                // Unlike the other methods, errors here are only logged, not sent to
                // ExceptionDispatcher.
                Manager.Console.SendMessage(LogLevel.Error, e.ToString(), LogType.App);
            }
        }

        public void Dispose(bool disposing = true)
        {
            // Notif manager no longer initialized
            IsInitialized = false;

            // Close all notif
            if (m_notifList != null)
            {
                foreach (CallIncomingPopup notif in m_notifList)
                {
                    // Each popup is closed, then the list reference itself is dropped rather than
                    // cleared.
                    notif?.Dispose(true);
                }
            }

            m_notifList = null;
            disposedValue = true;
        }

        #endregion
    }
}
