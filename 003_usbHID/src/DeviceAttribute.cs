using System;

namespace usbHID
{
    /// <summary>
    /// Tags a static handler with the headset maker and the message name (Opcode) it handles.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class DeviceAttribute : Attribute
    {
        public usbHID.Constructor.ConstructorList Constructor { get; set; }
        public string Opcode { get; set; }
        public string Description { get; set; }
    }
}
