/*
 * Defines log levels and log types with explicit numbers; LogLevel is byte-backed, so its values
 * must stay within 0–255, while the int-backed LogType reaches 4132.
 */
namespace DorleLia
{
    public enum LogLevel:byte
    {
        Debug = 0,
        Error = 1,
        Call = 2,
        Info = 4,
        User = 8,
        ErrorMail = 22,

    }

    public enum LogType
    {
        Sip = 0,
        App = 1,
        Call = 2,
        Prov = 4,
        User = 8,
        Config = 22,
        Stats = 50,
        Device = 100,
        Manager = 296,
        Ringing = 598,
        Comhub = 1298,
        Popup = 4132,
    }
}
