/*
 * Exposes one readable and writable value of type T.
 */
namespace usbHID
{
    public interface ISource<T>
    {
        T instance { get; set; }
    }
}
