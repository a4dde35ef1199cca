// Stand-in for the extended NAudio WaveFileWriter that this code was written against: NAudio's own writer
// plus InfoData, a text (the wave library's session as JSON) kept in an "info" RIFF chunk after the audio.
using System.IO;
using System.Text;
using NAudio.Wave;

namespace VisualSpectrumView
{
    public class WaveFileWriter : NAudio.Wave.WaveFileWriter
    {
        public const string INFO_CHUNK_ID = "info";
        private bool m_closing;

        public WaveFileWriter(string filename, WaveFormat format) : base(filename, format)
        {
        }

        /// <summary>
        /// Text written as the "info" chunk when the file is closed.
        /// </summary>
        public string InfoData { get; set; }

        protected override void Dispose(bool disposing)
        {
            m_closing = disposing;
            base.Dispose(disposing);
        }

        protected override void UpdateHeader(BinaryWriter writer)
        {
            if (m_closing && InfoData != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(InfoData);
                writer.Seek(0, SeekOrigin.End);
                writer.Write(Encoding.ASCII.GetBytes(INFO_CHUNK_ID));
                writer.Write(data.Length);
                writer.Write(data);
                if (data.Length % 2 != 0)
                {
                    writer.Write((byte)0);
                }
            }
            base.UpdateHeader(writer);
        }
    }
}
