/*
 * Wraps a NAudio WaveStream so that a player reading it doesn't reach its end. Read fills each
 * request by rewinding the source, and the format, length and position are the source's own.
 */
using NAudio.Wave;

namespace DorleLia.Tools
{
    /// <summary>
    /// Plays its source again from the start each time it ends, while EnableLooping.
    /// </summary>
    public class LoopStream : WaveStream
    {
        private readonly WaveStream m_sourceStream;

        public LoopStream(WaveStream sourceStream)
        {
            m_sourceStream = sourceStream;
            EnableLooping = true;
        }

        public bool EnableLooping { get; set; }

        public override WaveFormat WaveFormat
        {
            get { return m_sourceStream.WaveFormat; }
        }

        public override long Length
        {
            get { return m_sourceStream.Length; }
        }

        public override long Position
        {
            get { return m_sourceStream.Position; }
            set { m_sourceStream.Position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int totalBytesRead = 0;
            while (totalBytesRead < count)
            {
                int bytesRead = m_sourceStream.Read(buffer, offset + totalBytesRead, count - totalBytesRead);
                if (bytesRead == 0)
                {
                    // An empty source would loop for ever.
                    if (m_sourceStream.Position == 0 || !EnableLooping)
                        break;
                    // Reading again after the rewind fills the rest. With 1000 source bytes,
                    // position 900 and count 300, 100 bytes come before the end and 200 after the
                    // rewind.
                    m_sourceStream.Position = 0;
                }
                totalBytesRead += bytesRead;
            }
            // This is fewer than count bytes, possibly 0, only when looping is off or the source
            // is empty; 0 tells the player the stream has ended.
            return totalBytesRead;
        }
    }
}
