/*
 * Defines call direction, call progress and media states; CallState and MediaState give each
 * member an explicit number, which integer casts preserve.
 */
using PjsipWrapper;
using System.Timers;

namespace DorleLia
{
    public enum CallDirection
    {
        Inbound,
        Outbound
    }

    public enum CallState
    {
        Connecting = 0,
        Confirmed = 1,
        Disconnected = 2,
        Early = 4,
        Hold = 8
    }

    public enum MediaState
    {
        MediaNone = 0,
        MediaActive = 1,
        MediaRemoteHold = 2,
        MediaLocalHold = 4
    }
}
