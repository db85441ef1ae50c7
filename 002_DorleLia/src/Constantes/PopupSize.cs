/*
 * Two popup sizes; Normal comes first, so it is the default value.
 */
namespace DorleLia.Constantes
{
    public enum PopupSize
    {
        Normal,
        Bigger
    }
}
