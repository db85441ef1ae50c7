/*
 * Pairs a device name with its icon image to form one combo box entry.
 */
using System.Windows.Media.Imaging;

namespace DorleLia.Pages
{
    public class ComboboxItemDevice
    {
        public string Name { get; set; }
        public BitmapImage Icon { get; set; }

        public ComboboxItemDevice(string name, BitmapImage icon)
        {
            Name = name;
            Icon = icon;
        }
    }
}
