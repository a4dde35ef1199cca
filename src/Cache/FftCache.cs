using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Cache
{
    /// <summary>
    /// FFT results kept under the temp folder, one file per recording and window.
    /// The file's name is a hash of the recording's path, size, time of change and the window,
    /// so that a changed or another recording, or another window, is not served from it.
    /// </summary>
    public static class FftCache
    {
        private static string CacheFile(string waveFile, int window)
        {
            FileInfo fi = new FileInfo(waveFile);
            string key = fi.FullName + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|" + window;
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
                string name = BitConverter.ToString(hash).Replace("-", "") + ".fft";
                return Path.Combine(Path.GetTempPath(), "VisualSpectrumView", name);
            }
        }

        public static bool Exists(string waveFile, int window)
        {
            return File.Exists(CacheFile(waveFile, window));
        }

        public static void Save(string waveFile, int window, byte[][] data, byte minDb, byte maxDb)
        {
            string file = CacheFile(waveFile, window);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (BinaryWriter wr = new BinaryWriter(File.Create(file)))
            {
                wr.Write(window);
                wr.Write(data.Length);
                wr.Write(minDb);
                wr.Write(maxDb);
                foreach (byte[] chunk in data)
                {
                    wr.Write(chunk);
                }
            }
        }

        /// <summary>
        /// Load the cached chunks, null when absent or not of this window and length.
        /// </summary>
        public static byte[][] Load(string waveFile, int window, int totalChunks, out byte minDb, out byte maxDb)
        {
            minDb = maxDb = 0;
            string file = CacheFile(waveFile, window);
            if (!File.Exists(file))
            {
                return null;
            }
            using (BinaryReader rd = new BinaryReader(File.OpenRead(file)))
            {
                if (rd.BaseStream.Length != 10 + (long)totalChunks * (window / 2) ||
                    rd.ReadInt32() != window || rd.ReadInt32() != totalChunks)
                {
                    return null;
                }
                minDb = rd.ReadByte();
                maxDb = rd.ReadByte();
                byte[][] data = new byte[totalChunks][];
                for (int i = 0; i < totalChunks; i++)
                {
                    data[i] = rd.ReadBytes(window / 2);
                }
                return data;
            }
        }
    }
}
