/*
 * Ringing options during a call; Disabled comes first and is the zero default.
 */
namespace DorleLia.Constantes
{
    public enum RingDuringCallType
    {
        Disabled,
        OneBip,
        MultipleBip
    }
}
