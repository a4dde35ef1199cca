/*
 * Shared scaffolding for the control's tests. Ui runs every test body on one background STA thread
 * and rethrows its failure on the caller. Files makes scratch folders and sine WAVs. Host builds a
 * VisualSpectrumView with two species, records the events it raises, and drives painting and mouse
 * input. A test usually calls Ui.Run, writes a WAV with Files.WriteWav and builds a Host on it.
 * The Host sets the window to 1024 and processes the file before the control gets its handle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using BirdDatabase;
using NAudio.Wave;

namespace VisualSpectrumViewTests
{
    /// <summary>
    /// Runs each test's body on one UI thread, as Mono's Windows Forms wants.
    /// </summary>
    static class Ui
    {
        /// <summary>
        /// Bodies waiting for the UI thread. The thread takes them one at a time in order, so two
        /// test bodies never run at once.
        /// </summary>
        private static readonly BlockingCollection<Action> s_work = new BlockingCollection<Action>();

        /// <summary>
        /// Runs once, on the first use of Ui, and starts the single consuming thread.
        /// </summary>
        static Ui()
        {
            Thread thread = new Thread(() => { foreach (Action work in s_work.GetConsumingEnumerable()) work(); });
            // The consume loop never ends, so the thread is a background one and does not keep the
            // test process alive.
            thread.IsBackground = true;
            // The apartment can only be set before Start. Windows Forms controls and dialogs need
            // STA.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Blocks the caller until body has run on the UI thread. Any exception is captured there
        /// and rethrown here with its original stack, so xunit reports assertion failures as the
        /// test's own.
        /// </summary>
        public static void Run(Action body)
        {
            ExceptionDispatchInfo error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                s_work.Add(() =>
                {
                    // Catching here keeps the UI thread alive for later tests and lets done be
                    // set. Without it, Wait would never return after a failure.
                    try { body(); }
                    catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                    done.Set();
                });
                // There is no timeout, so a body that hangs hangs the test.
                done.Wait();
            }
            error?.Throw();
        }
    }

    static class Files
    {
        public static string NewFolder()
        {
            // A new folder with a random name under the temp folder, so each test's files stay
            // apart from the others.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        /// <summary>
        /// A 16-bit WAV of a sine at freqHz, the same in each channel.
        /// </summary>
        public static string WriteWav(string path, int sampleRate, int samples, double freqHz, int channels = 1)
        {
            using (NAudio.Wave.WaveFileWriter writer = new NAudio.Wave.WaveFileWriter(path, new WaveFormat(sampleRate, 16, channels)))
            {
                // One sample per channel per frame: i / channels is the frame index, so every
                // channel of a frame gets the same value. For example, with 2 channels, i = 5 is
                // frame 2. The 0.5 amplitude stays clear of clipping.
                for (int i = 0; i < samples * channels; i++)
                {
                    writer.WriteSample(0.5f * (float)Math.Sin(2 * Math.PI * freqHz * (i / channels) / sampleRate));
                }
            }
            return path;
        }
    }

    /// <summary>
    /// The control as a host drives it: species given, every event it raises answered.
    /// </summary>
    class Host
    {
        public VisualSpectrumView.VisualSpectrumView View = new VisualSpectrumView.VisualSpectrumView();
        /// <summary>
        /// Incremented with Interlocked because AnalyseEvent may come from the processing thread.
        /// It stays 0 when the FFT comes from the cache.
        /// </summary>
        public int AnalysedChunks;
        /// <summary>
        /// The dirty flag of each TagChangedEvent, in the order raised.
        /// </summary>
        public List<bool> TagChanges = new List<bool>();
        public List<double[]> Plays = new List<double[]>();
        public List<int[]> Moves = new List<int[]>();
        public List<int> Clicks = new List<int>();

        /// <summary>
        /// Handlers are attached before WaveFile is set and processing runs, so events raised
        /// during processing are caught. The empty handlers answer events no test checks. With
        /// process false, the file is set but not analysed.
        /// </summary>
        public Host(string waveFile, bool process = true)
        {
            View.Species = new BirdDb();
            View.Species.Birds.Add(new BirdInfo { Code = "BLBI", Name = "Blackbird" });
            View.Species.Birds.Add(new BirdInfo { Code = "CHAF", Name = "Chaffinch" });
            View.AnalyseInitEvent += (s, totalChunks) => { };
            View.AnalyseEvent += (s, chunkId) => Interlocked.Increment(ref AnalysedChunks);
            View.TagChangedEvent += (s, dirty) => TagChanges.Add(dirty);
            View.PeriodSectionChangedEvent += (s, dirty) => { };
            View.MouseMoveEvent += (s, chunkId, binId) => Moves.Add(new[] { chunkId, binId });
            View.MouseClickEvent += (s, chunkId) => Clicks.Add(chunkId);
            View.MouseDoubleClickEvent += (s, chunkId) => { };
            View.TagPlayEvent += (s, start, duration) => Plays.Add(new[] { start, duration });
            View.WaveFile = waveFile;
            View.SetWindow(1024);
            if (process)
            {
                View.ProcessWithThread();
            }
            // Creates the handle without showing a window, so painting and the mouse handlers can
            // run.
            View.CreateControl();
        }

        /// <summary>
        /// Paint the control, as a shown window does.
        /// </summary>
        public Bitmap Paint()
        {
            Bitmap bitmap = new Bitmap(View.Width, View.Height);
            View.DrawToBitmap(bitmap, new Rectangle(0, 0, View.Width, View.Height));
            return bitmap;
        }

        /// <summary>
        /// A mouse event as Windows Forms raises it: what is "Move", "Down", "Up" or "Click".
        /// </summary>
        public void Mouse(string what, int x, int y, MouseButtons button = MouseButtons.Left)
        {
            // Calls Control's protected OnMouseMove, OnMouseDown, OnMouseUp or OnMouseClick by
            // reflection. A what that names none of them makes GetMethod return null and the
            // Invoke throw.
            typeof(Control).GetMethod("OnMouse" + what, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(View, new object[] { new MouseEventArgs(button, 1, x, y, 0) });
        }
    }
}
