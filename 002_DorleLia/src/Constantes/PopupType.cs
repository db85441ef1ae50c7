/*
 * Popup modes; Disabled comes first, so it is the zero default.
 */
namespace DorleLia.Constantes
{
    public enum PopupType
    {
        Disabled,
        Normal,
        AdvancedTransfer
    }
}
