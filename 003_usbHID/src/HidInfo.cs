/*
 * Holds one HID device's identity: its path, vendor and product IDs, and product, manufacturer and
 * serial strings.
 */
namespace usbHID
{
    public class HIDInfo
    {
        public string Path
        {
            get;
            private set;
        }
        public short Vid
        {
            get;
            private set;
        }
        public short Pid
        {
            get;
            private set;
        }
        public string Product
        {
            get;
            private set;
        }
        public string Manufacturer
        {
            get;
            private set;
        }
        public string SerialNumber
        {
            get;
            private set;
        }
        /// <summary>
        /// All six values are set here and have private setters, so an instance does not change
        /// after construction.
        /// </summary>
        public HIDInfo(string product, string serial, string manufacturer, string path, short vid, short pid)
        {
            Product = product;
            SerialNumber = serial;
            Manufacturer = manufacturer;
            Path = path;
            Vid = vid;
            Pid = pid;
        }
    }

}
