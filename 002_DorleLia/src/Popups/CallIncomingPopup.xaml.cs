using System;
using System.Windows;
using System.Windows.Media.Imaging;
using DorleLia.Constantes;
using DorleLia.Managers;

namespace DorleLia.Popups
{
    /// <summary>
    /// Notification of an incoming call, with its caller, an answer and a hang-up button and, when
    /// the call can be transferred, a number to transfer it to.
    /// </summary>
    public partial class CallIncomingPopup : Window
    {
        private readonly Call m_call;
        private bool m_disposed;

        public CallIncomingPopup(Call call, bool canTransfer)
        {
            InitializeComponent();
            m_call = call;

            textBlock_name.Text = call.CallerName;
            textBlock_number.Text = call.CallerNumber;
            image_answer.Source = new BitmapImage(new Uri("pack://application:,,,/DorleLia;component/" + FileUri.IMAGE_ANSWER));
            image_hangup.Source = new BitmapImage(new Uri("pack://application:,,,/DorleLia;component/" + FileUri.IMAGE_HANGUP));
            panel_transfer.Visibility = canTransfer ? Visibility.Visible : Visibility.Collapsed;

            m_call.CallDeleted += Call_Ended;
            if (!canTransfer)
                m_call.CallAnswer += Call_Ended;
        }

        /// <summary>
        /// The call events come from other threads, so the popup leaves on its own dispatcher.
        /// </summary>
        private void Call_Ended(Call c, EventArgs e)
        {
            Dispatcher.InvokeAsync(() => Manager.Notification.RemoveNotification(this));
        }

        private void Button_answer_Click(object sender, RoutedEventArgs e)
        {
            Manager.SipEngine.Answer(m_call, 200);
        }

        private void Button_hangup_Click(object sender, RoutedEventArgs e)
        {
            // As on the main page: an active call is ended, an unanswered one is rejected with 487.
            if (m_call.IsActive)
                Manager.SipEngine.EndCall(m_call);
            else
                Manager.SipEngine.Answer(m_call, 487);
        }

        private void Button_transfer_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(textBox_transfer.Text))
                Manager.SipEngine.Transfer(m_call, textBox_transfer.Text.Trim());
        }

        public void Dispose(bool disposing)
        {
            if (m_disposed)
                return;
            m_disposed = true;
            if (disposing)
            {
                m_call.CallDeleted -= Call_Ended;
                m_call.CallAnswer -= Call_Ended;
            }
            Close();
        }
    }
}
