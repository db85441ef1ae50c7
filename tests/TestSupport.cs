using System;
using System.IO;
using System.Threading;
using Xunit;

// pjsua is one per process, and the headset tests share the SDK config file and the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Captures what the code under test prints, from any thread, until disposed.
    /// </summary>
    public sealed class ConsoleCapture : IDisposable
    {
        private readonly TextWriter m_previous = Console.Out;
        private readonly StringWriter m_text = new StringWriter();
        private readonly TextWriter m_writer;

        public ConsoleCapture()
        {
            m_writer = TextWriter.Synchronized(m_text);
            Console.SetOut(m_writer);
        }

        // The synchronized writer locks on itself.
        public string Text
        {
            get { lock (m_writer) return m_text.ToString(); }
        }

        public void Dispose()
        {
            Console.SetOut(m_previous);
        }
    }

    public static class Wait
    {
        public static bool Until(Func<bool> condition, int timeoutMs = 5000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
