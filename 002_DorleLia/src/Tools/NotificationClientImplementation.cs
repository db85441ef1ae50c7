/*
 * Forwards audio endpoint state changes from Windows Core Audio to Manager.Device as USB change
 * events. The other callbacks do nothing.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using DorleLia.Managers;

namespace DorleLia.Tools
{
    /// <summary>
    /// Receives the audio endpoint notifications; a state change becomes a USB device change.
    /// </summary>
    public class NotificationClientImplementation : IMMNotificationClient
    {
        public void OnDeviceStateChanged(string deviceId, DeviceState newState)
        {
            // The cast keeps the number, so UsbChangeEventArgs.UsbConnected must use DeviceState's
            // numeric values for the same states.
            Manager.Device.RaiseUsbDeviceChanged(new UsbChangeEventArgs(deviceId, (UsbChangeEventArgs.UsbConnected)newState));
        }

        public void OnDeviceAdded(string pwstrDeviceId)
        {
        }

        public void OnDeviceRemoved(string deviceId)
        {
        }

        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
        }

        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
        {
        }
    }
}
