/*
 * Declares a byte enum numbered 1 to 3, named byte opcodes for HID input, and the Ring and
 * StopRing contract that the device classes implement.
 */
namespace usbHID.Constructor
{
    public enum ConstructorList : byte
    {
        Sennheiser = 1,
        Jabra = 2,
        Plantronics = 3
    }
    public enum HidOpcodes:byte
    {
        IN_BUTTON_TRUE= 0x04,
        IN_BUTTON_FALSE= 0x00,
        IN_CALL_HANGUP= 0x06,

    }
    public interface IConstructor 
    {
        void Ring();
        void StopRing(bool inRinging = false);
    }
}
