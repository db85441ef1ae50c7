/*
 * Loads and saves the application configuration in one file, with a single XmlSerializer for
 * ConfigApp shared by both calls. Neither method throws. A failure is written to the log when
 * Manager.Console exists; GetConfig then returns false, and SetConfig simply returns.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using DorleLia.Constantes;

namespace DorleLia.Tools
{
    /// <summary>
    /// Reads and writes the user's ConfigApp as XML at FileUri.CONFIG_FILE.
    /// </summary>
    public class BinarySerializer
    {
        private readonly XmlSerializer m_serializer = new XmlSerializer(typeof(ConfigApp));

        /// <summary>
        /// False, with a null config, when there is no readable file.
        /// </summary>
        public bool GetConfig(out ConfigApp config)
        {
            config = null;
            try
            {
                if (!File.Exists(FileUri.CONFIG_FILE))
                    return false;
                using (var stream = File.OpenRead(FileUri.CONFIG_FILE))
                    config = (ConfigApp)m_serializer.Deserialize(stream);
                // A file that deserializes to null also counts as no configuration.
                return config != null;
            }
            catch (Exception e)
            {
                Managers.Manager.Console?.SendMessage(LogLevel.Error, "Can't read the configuration : " + e, LogType.Config);
                return false;
            }
        }

        public void SetConfig(ConfigApp config)
        {
            try
            {
                // Creates the folder on the first save; an existing folder is left as it is.
                Directory.CreateDirectory(FileUri.CONFIG_DIR);
                // File.Create truncates an existing file, so a shorter config leaves nothing of
                // the older one behind.
                using (var stream = File.Create(FileUri.CONFIG_FILE))
                    m_serializer.Serialize(stream, config);
            }
            catch (Exception e)
            {
                Managers.Manager.Console?.SendMessage(LogLevel.Error, "Can't save the configuration : " + e, LogType.Config);
            }
        }
    }
}
