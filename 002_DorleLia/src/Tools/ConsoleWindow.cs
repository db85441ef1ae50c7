using System;
using System.IO;
using DorleLia.Constantes;

namespace DorleLia.Tools
{
    /// <summary>
    /// The application's log: each message becomes a timestamped line of FileUri.LOG_FILE.
    /// </summary>
    public class ConsoleWindow
    {
        private static readonly object m_objectLocker = new object();

        public void SendMessage(LogLevel level, string message, LogType type)
        {
            try
            {
                lock (m_objectLocker)
                {
                    Directory.CreateDirectory(FileUri.LOG_DIR);
                    File.AppendAllText(FileUri.LOG_FILE, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "][" + type + "] " + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // A log that can't be written must not stop the application.
            }
        }
    }
}
