/*
 * Call display data: a numeric caller id, the caller's name and number, and three timers held as
 * strings.
 */
namespace DorleLia.Interfaces
{
    public interface ICallInfo
    {
        int CallerId { get; set; }
        string CallerName { get; set; }
        string CallerNumber { get; set; }
        string CallTimer { get; set; }
        string CallTimerRinging { get; set; }
        string CallTimerHold { get; set; }
    }
}
