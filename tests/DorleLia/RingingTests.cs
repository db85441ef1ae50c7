using System.IO;
using System.Linq;
using DorleLia.Constantes;
using DorleLia.Managers;
using DorleLia.Tools;
using Xunit;

namespace Tests.DorleLia
{
    /// <summary>
    /// The ringing service as the program gets it, logging to the program's own log file. Here no
    /// sound can be played.
    /// </summary>
    public class RingingTests
    {
        /// <summary>
        /// Reads the log while the program may still be writing to it.
        /// </summary>
        private static int Logged(string message)
        {
            if (!File.Exists(FileUri.LOG_FILE))
                return 0;
            using (var reader = new StreamReader(new FileStream(FileUri.LOG_FILE, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split('\n').Count(line => line.TrimEnd('\r').EndsWith("] " + message));
        }

        [Fact]
        public void EachRingStartsAndClearsItsFlagWhenItsSoundCannotPlay()
        {
            Manager.Console = new ConsoleWindow();
            RingingManager ringing = Singleton<RingingManager>.GetInstance().Initialize();
            int started = Logged("Lancement de la sonnerie");
            for (int ring = 0; ring < 10; ring++)
                ringing.MakeRinging(false, false);
            Assert.True(Wait.Until(() => Logged("Lancement de la sonnerie") == started + 10));
            Assert.True(Wait.Until(() => !ringing.RingingLoopStart));
        }
    }
}
