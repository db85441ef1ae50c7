/*
 * Numeric result codes from 0x00 to 0x0A. Zero means success, and each of the other ten values
 * names a distinct outcome.
 */
namespace usbHID.Constructor
{
    public enum SennheiserReturnCode
    {
        RETURNCODE_SUCCESS = 0x00,
        RETURNCODE_FAILED = 0x01,
        RETURNCODE_BUSY = 0x02,
        RETURNCODE_CANCELLED = 0x03,
        RETURNCODE_INVALIDMESSAGE = 0x04,
        RETURNCODE_INVALIDCLIENTID = 0x05,
        RETURNCODE_INVALIDREQUESTID = 0x06,
        RETURNCODE_NETWORKNOTAVAILABLE = 0x07,
        RETURNCODE_CLIENT_NOTREGISTERED = 0x08,
        RETURNCODE_REDIALFAILED = 0x09,
        RETURNCODE_OFFHOOKFAILED = 0x0A
    }
}
