/*
 * A Windows Forms host for the spectrum view that takes a WAV path from the command line. It
 * builds a form around the view with two status labels, gives it a fixed species list and routes
 * the view's events into label and title text. Open loads the file, sets a 1024-sample window and
 * asks the view to process it. It then loads either the wave library session carried in the file's
 * own RIFF chunk or the recording's work data from its folder. Ctrl+S saves through the view, and
 * in library mode runs Open again.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using BirdDatabase;
using ExportWork;
using NAudio.Wave;
using Newtonsoft.Json;

namespace SpectrumViewExample
{
    /// <summary>
    /// An example host of the control: SpectrumViewExample recording.wav
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // The path is made absolute so that Path.GetDirectoryName, used in Open and on save,
            // yields the recording's folder and not an empty string for a bare file name.
            Application.Run(new MainForm(Path.GetFullPath(args[0])));
        }
    }

    class MainForm : Form
    {
        private VisualSpectrumView.VisualSpectrumView m_view = new VisualSpectrumView.VisualSpectrumView();
        private Label m_status = new Label();
        private Label m_position = new Label();
        private string m_waveFile;

        public MainForm(string waveFile)
        {
            m_waveFile = waveFile;
            Size = new Size(1000, 660);
            // With KeyPreview set, the form's KeyDown sees Ctrl+S even while the view has focus.
            KeyPreview = true;
            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            // AutoScroll lets the panel scroll a view that is larger than the window.
            panel.AutoScroll = true;
            panel.Controls.Add(m_view);
            m_status.Dock = DockStyle.Bottom;
            m_position.Dock = DockStyle.Bottom;
            // WinForms docks controls from the end of the collection back, so both bottom labels
            // take their strips and the panel, added first, fills what is left.
            Controls.Add(panel);
            Controls.Add(m_status);
            Controls.Add(m_position);

            // A fixed set of species for the example; BirdDb.FindBird matches these by exact code.
            BirdDb species = new BirdDb();
            species.Birds.Add(new BirdInfo { Code = "BLBI", Name = "Blackbird" });
            species.Birds.Add(new BirdInfo { Code = "CHAF", Name = "Chaffinch" });
            species.Birds.Add(new BirdInfo { Code = "ROBI", Name = "Robin" });
            species.Birds.Add(new BirdInfo { Code = "SOTH", Name = "Song Thrush" });
            species.Birds.Add(new BirdInfo { Code = "WREN", Name = "Wren" });
            m_view.Species = species;

            m_view.AnalyseInitEvent += (s, totalChunks) => m_status.Text = "Analysing " + totalChunks + " chunks";
            m_view.AnalyseEvent += (s, chunkId) => m_status.Text = "Analysing chunk " + chunkId;
            // The frequency is the bin index times the width of one bin, rounded to whole hertz by
            // the format.
            m_view.MouseMoveEvent += (s, chunkId, binId) => m_position.Text = string.Format("{0}  {1:0} Hz", m_view.ChunkIdToTime(chunkId), binId * m_view.FreqHzPerBin());
            m_view.MouseClickEvent += (s, chunkId) =>
            {
                // A negative chunk id is skipped, so the mark moves only for a chunk the view
                // reports.
                if (chunkId >= 0)
                {
                    m_view.PosMarkSecond = m_view.ChunkIdToTime(chunkId).TotalSeconds;
                }
            };
            m_view.MouseDoubleClickEvent += (s, chunkId) => m_status.Text = "Would play from " + m_view.ChunkIdToTime(chunkId);
            // A negative duration means stop; the example only reports playback and plays nothing.
            m_view.TagPlayEvent += (s, start, duration) => m_status.Text = duration < 0 ? "Would stop playing" : string.Format("Would play {0:0.00} s from {1:0.00} s", duration, start);
            // Both change events share ShowChanged, so the title's asterisk follows whichever
            // reported last.
            m_view.TagChangedEvent += (s, dirty) => ShowChanged(dirty);
            m_view.PeriodSectionChangedEvent += (s, dirty) => ShowChanged(dirty);
            KeyDown += MainForm_KeyDown;
            Shown += (s, e) => m_view.Focus();
            Open();
        }

        /// <summary>
        /// Order matters: the file must be set before the window, and the window before processing,
        /// because setting either one drops computed data.
        /// </summary>
        private void Open()
        {
            try
            {
                // If setting the file throws, Open returns before analysis, and no session or work
                // data is loaded.
                m_view.WaveFile = m_waveFile;
            }
            catch (Exception ex)
            {
                /* the control rethrows what the reader throws; nothing is loaded */
                MessageBox.Show("Can't open wave file: " + ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            m_view.SetWindow(1024);
            m_view.ProcessWithThread();
            string session = ReadWaveLibSession();
            // A session chunk in the file marks it as a wave library rather than a recording.
            m_view.WaveLibMode = session != null;
            if (m_view.WaveLibMode)
            {
                m_view.LoadWaveLibSessionData(JsonConvert.DeserializeObject<ExportWaveSession>(session), m_waveFile);
            }
            else
            {
                m_view.LoadData(Path.GetDirectoryName(m_waveFile), m_waveFile);
            }
            m_status.Text = "Ready";
        }

        /// <summary>
        /// The wave library's session that a WAV carries, null for a recording.
        /// </summary>
        private string ReadWaveLibSession()
        {
            // The reader is opened separately and disposed before returning, so it holds no handle
            // on the file afterwards.
            using (WaveFileReader reader = new WaveFileReader(m_waveFile))
            {
                foreach (RiffChunk chunk in reader.ExtraChunks)
                {
                    // The first extra chunk with the session id wins; its bytes are decoded as
                    // UTF-8 JSON.
                    if (chunk.IdentifierAsString == VisualSpectrumView.WaveFileWriter.INFO_CHUNK_ID)
                    {
                        return Encoding.UTF8.GetString(reader.GetChunkData(chunk));
                    }
                }
            }
            return null;
        }

        private void ShowChanged(bool dirty)
        {
            Text = Path.GetFileName(m_waveFile) + (dirty ? " *" : "");
        }

        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyData must equal exactly Control+S, so Ctrl+Shift+S does not match; nothing
            // happens while the view has no file.
            if (e.KeyData == (Keys.Control | Keys.S) && m_view.WaveFile != null)
            {
                bool saved = m_view.SaveData(Path.GetDirectoryName(m_waveFile), m_waveFile);
                if (saved && m_view.WaveLibMode)
                {
                    // After a save in library mode, Open re-reads the file and its session chunk
                    // from disk.
                    Open();
                }
                m_status.Text = saved ? "Saved" : "Not saved";
                // Handled stops the key from reaching other handlers.
                e.Handled = true;
            }
        }
    }
}
