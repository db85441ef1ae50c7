/*
 * Builds the full path of the configuration file that Init reads, placed under the current user's
 * local application data folder.
 */
using System;

namespace usbHID.Constructor
{
    public static class ConstructorFiles
    {
        public static readonly string SENNHEISER_SDK_CONFIG = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Sennheiser\SDKCore\config.dat";
    }
}
