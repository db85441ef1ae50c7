/*
 * Hosts the application window: the constructor publishes the instance in a static field, starts
 * the managers, hooks the device handler to the window's handle creation and shows the login page.
 * The menu items switch the frame between pages held in static fields, and closing the window
 * disposes the managers.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using DorleLia.Exceptions;
using DorleLia.Managers;
using DorleLia.Pages;
using DorleLia.Tools;

namespace DorleLia
{
    /// <summary>
    /// The window: a title bar with the menu, and a frame showing the login, main and settings
    /// pages.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static MainWindow m_mainWindow;
        public static MainPage m_mainPage;
        public static ParamPage m_paramPage;
        public static LoginPage m_loginPage;

        public MainWindow()
        {
            InitializeComponent();
            m_mainWindow = this;
            Manager.Initialize();
            // SourceInitialized fires once the window's native handle exists, so Manager.Device
            // gets its handler then rather than during construction.
            SourceInitialized += Manager.Device.OnSourceInitialized;
            Closing += MainWindow_Closing;
            frame.Navigate(new LoginPage());
        }

        /// <summary>
        /// True shows and activates the window, false minimizes it.
        /// </summary>
        public void ShowHideWindow(bool isVisible)
        {
            if (isVisible)
            {
                Show();
                // Normal is set after Show so that a minimized window is restored before Activate
                // brings it forward.
                WindowState = WindowState.Normal;
                Activate();
            }
            else
            {
                WindowState = WindowState.Minimized;
            }
        }

        private void MenuItem_main_Click(object sender, RoutedEventArgs e)
        {
            // Leaving the settings page ends its meter loop.
            ParamPage.m_RenderVolumeRun = false;
            frame.Navigate(m_mainPage);
        }

        private void MenuItem_param_Click(object sender, RoutedEventArgs e)
        {
            frame.Navigate(m_paramPage);
        }

        private void MenuItem_update_Click(object sender, RoutedEventArgs e)
        {
            // Any failure while checking the version or starting the download is logged as an
            // error and does not escape the click handler.
            try
            {
                Process.Start(new UpdateService().CheckVersion().GetDownloadUrl());
            }
            catch (Exception ex)
            {
                new ExceptionDispatcher(ex);
            }
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            Manager.Dispose();
        }
    }
}
