/*
 * Shows a wave file's FFT spectrogram in a Windows Forms control, with one column per chunk and
 * one row per frequency bin. On it the user can draw, move, resize, label and play rectangular
 * bird tags, and mark fixed-length period sections that carry blocked-out shadow zones; both can
 * be saved to and reloaded from XML. An FftProc instance supplies the chunk data, and SetWindow
 * fixes the chunk count, chunks per second and control size that every pixel, time, chunk and
 * frequency conversion then relies on. Mouse and key handlers change tag and period state, rebuild
 * derived data, raise events for the host and invalidate regions, and OnPaint redraws everything
 * in layers. In wave-library mode, tags come from an ExportWaveSession laid end to end, can be
 * marked for deletion, and saving rewrites the wave file without those segments.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Collections;
using System.Drawing;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using BirdDatabase;
using Tag;
using Util;
using ExportWork;
using NAudio.Wave;
using VisualSpectrumView.Properties;
namespace VisualSpectrumView
{
	/// <summary>
	/// Conversions between pixels, chunks, seconds and frequency in this class go through
	/// m_pixelsPerChunk and m_chunksPerSecond, so SetWindow must have run before tags or periods
	/// are converted or drawn.
	/// </summary>
	public class VisualSpectrumView : UserControl
	{
		#region vars for fftimage
		/// <summary>
		/// Chosen through FFTColor; CreateLinearPlattes reads it to pick the colour formula.
		/// </summary>
		private FFTColorScheme m_fftColorScheme;
		/// <summary>
		/// 256 brushes indexed by a chunk's byte value per bin; built by CreateLinearPlattes, which
		/// must run before painting because DrawFftImage indexes this array directly.
		/// </summary>
		private SolidBrush[] m_freqBrushes;
		/// <summary>
		/// Display dB range applied to the palette; copied from the FFT result in ProcessWithThread
		/// and changed by ChangeDispDbRange.
		/// </summary>
		private byte m_dispMinDb;
		private byte m_dispMaxDb;
		/// <summary>
		/// Cached full-width spectrogram used by DrawBackgroundImage and rebuilt whenever
		/// m_data_changed is set.
		/// </summary>
		private Bitmap m_bitmap;
		/// <summary>
		/// Bit flags stored in m_periodTbl; one chunk can carry both, and drawing gives BIT_PERIOD
		/// precedence over BIT_SHADOW.
		/// </summary>
		private const int BIT_PERIOD = 0x01;
		private const int BIT_SHADOW = 0x02;
		/// <summary>
		/// Pixel strips above and below the spectrum that hold the per-second strip bar; together
		/// they add 40 px to the height set in SetWindow and bound the Y range accepted by
		/// MouseMove.
		/// </summary>
		public const int TOP_MARGIN = 20;
		public const int BOTTOM_MARGIN = 20;
		#endregion
		#region PeriodSection
		private const int PERIOD_WIDTH_SECONDS = 5 * 60; 			// width of a marked period in seconds
		private const int PERIOD_ALIGN_SECONDS = 10; 				// mark align in seconds
		private byte[] m_periodTbl;									/* table of period */
		private bool m_periodDefined = false;						/* period table not available yet */
		/// <summary>
		/// Chunk where the next period section will start; written by PeriodSectionCanMarkFromPos
		/// (from Ctrl+M or a right-click) and read later by PeriodSectionMarkFromCurrentPos, so the
		/// check must come before the mark.
		/// </summary>
		private int m_periodStartMarkChunkId;
		public delegate void PeriodSectionChangedEventHandler(object sender, bool dirty); // user marked IDC period section 
		/// <summary>
		/// Raised with dirty true after a user mark or delete, and with false after a load or save,
		/// so a host can track unsaved period changes.
		/// </summary>
		public event PeriodSectionChangedEventHandler PeriodSectionChangedEvent;
		/// <summary>
		/// init vars for 5-min period sections
		/// </summary>
		private void InitPeriodSecion()
		{
		}
        /// <summary>
        /// Get collection of user marked 5-min period sections.
        /// </summary>
        public Collection<PeriodSection> PeriodSections
        {
            get
            {
                // The live collection is returned, so changes made through it skip the shadow and
                // table rebuild that the marking methods perform.
                return m_colPeriods;
            }
        }
        /// <summary>
        /// Get collection of period section shadows.
        /// </summary>
        public Collection<PeriodSection> PeriodSectionShadows
        {
            get
            {
                return m_colPeriodShadows;
            }
        }
		/// <summary>
		/// Check if the start-time falls in any existing shadow sections.
		/// </summary>
		/// <param name="currentTimeOfsSecond"></param>
		/// <returns></returns>
		private bool PeriodSectionCheckInShadow(double currentTimeOfsSecond)
		{
			// Both ends are exclusive, so a start exactly on a shadow's edge counts as outside;
			// e.g. a shadow 690..1310 still lets a mark start at 690.
			foreach (PeriodSection ps in m_colPeriodShadows)
			{
				if (currentTimeOfsSecond > ps.StartTimeSecond && currentTimeOfsSecond < ps.StartTimeSecond + ps.DurationSecond)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Check if the pos falls in any user marked 5-min period section.
		/// </summary>
		/// <param name="currentTimeOfsSecond"></param>
		/// <returns></returns>
		private bool PeriodSectionCheckInMarked(double currentTimeOfsSecond)
		{
			// Unlike the shadow check, the start is inclusive here and the end exclusive.
			foreach (PeriodSection ps in m_colPeriods)
			{
				if (currentTimeOfsSecond >= ps.StartTimeSecond && currentTimeOfsSecond < ps.StartTimeSecond + ps.DurationSecond)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Build period tbl from 5-min period sections.
		/// </summary>
		private void PeriodSectionBuildTable()
		{
			// Reallocates only when the chunk count changed (a new file or window size); otherwise
			// the existing array is cleared in place.
			if (m_periodTbl == null || m_periodTbl.Length != this.TotalChunks)
			{
				m_periodTbl = new byte[this.TotalChunks];
			}
            for (int i = 0; i < this.TotalChunks; i++)
			{
				m_periodTbl[i] = 0;
			}
			foreach (PeriodSection ps in m_colPeriods)
			{
                // Seconds become chunk indices by multiplying by m_chunksPerSecond and truncating;
                // e.g. a section at 10 s lasting 300 s at 20 chunks per second flags chunks 200 to
                // 6199, and indices past the last chunk are skipped.
                for (int j = (int)(ps.StartTimeSecond * m_chunksPerSecond); j < (int)((ps.StartTimeSecond + ps.DurationSecond) * m_chunksPerSecond) && j < m_totalChunks; j++)
				{
					/* 5-min period section */
					m_periodTbl[j] |= BIT_PERIOD;
				}
			}
			// Shadow bits are ORed on top of the period bits, so chunks inside a marked section
			// also carry BIT_SHADOW.
			foreach (PeriodSection ps in m_colPeriodShadows)
			{
                for (int j = (int)(ps.StartTimeSecond * m_chunksPerSecond); j < (int)((ps.StartTimeSecond + ps.DurationSecond) * m_chunksPerSecond) && j < m_totalChunks; j++)
				{
					/* 5-min period shadow */
					m_periodTbl[j] |= BIT_SHADOW;
				}
			}
			// Only marked sections switch the coloured strip drawing on; with no sections the
			// table is still built but is not consulted when drawing.
			m_periodDefined = m_colPeriods.Count > 0;
		}

		/// <summary>
		/// For all adjacent shadow sections, merge them into one.
		/// </summary>
		private void PeriodSectionMergeShadowSections()
		{
            // Sorting by start lets a single pass compare each shadow with the next one only.
            var orderedList =
				from ps in m_colPeriodShadows
				orderby ps.StartTimeSecond ascending
				select ps;
			// The ordered query is deferred and reads m_colPeriodShadows, so its items are copied
			// out before the collection is cleared; clearing first would leave nothing to merge.
			ArrayList shadowArray = new ArrayList();
			foreach (PeriodSection ps in orderedList)
			{
				shadowArray.Add(ps);
			}
			m_colPeriodShadows.Clear();
			// With zero or one shadow there is nothing to merge, so the copied items are put back
			// unchanged.
			if (shadowArray.Count < 2)
			{
				foreach (PeriodSection ips in shadowArray)
				{
					m_colPeriodShadows.Add(ips);
				}
				return;
			}
			for (int i = 0; i < shadowArray.Count - 1; i++)
			{
				PeriodSection thisps = (PeriodSection)shadowArray[i];
				PeriodSection nextps = (PeriodSection)shadowArray[i + 1];
				// Touching or overlapping neighbours are joined by stretching the next one back to
				// this one's start, so it carries the merged span forward to the following
				// comparison; e.g. 690..1310 and 1200..1820 become one shadow 690..1820. A shadow
				// that does not reach its successor is kept as is.
				if (thisps.StartTimeSecond + thisps.DurationSecond >= nextps.StartTimeSecond)
				{
					nextps.DurationSecond += nextps.StartTimeSecond - thisps.StartTimeSecond;
					nextps.StartTimeSecond = thisps.StartTimeSecond;
				}
				else
				{
					m_colPeriodShadows.Add(thisps);
				}
			}
			// The last element never gets compared with a successor, so it is added after the
			// loop, already extended by any merges.
			m_colPeriodShadows.Add((PeriodSection)shadowArray[shadowArray.Count - 1]);
		}

		/// <summary>
		/// Rebuilds every shadow from the marked sections: each shadow reaches PERIOD_WIDTH_SECONDS
		/// plus PERIOD_ALIGN_SECONDS (310 s) before a section's start and PERIOD_ALIGN_SECONDS
		/// after its end, clipped to the file, and overlapping shadows are then merged. A section
		/// at 1000 s lasting 300 s gives the shadow 690..1310.
		/// </summary>
		private void PeriodSectionBuildShadow()
		{
			m_colPeriodShadows.Clear();
			foreach (PeriodSection ps in m_colPeriods)
			{
				PeriodSection shadow = new PeriodSection();
				shadow.StartTimeSecond = ps.StartTimeSecond - PERIOD_WIDTH_SECONDS - PERIOD_ALIGN_SECONDS;
				// A section near the file start gets a shadow clipped at 0 s.
				if (shadow.StartTimeSecond < 0)
				{
					shadow.StartTimeSecond = 0;
				}
				shadow.DurationSecond = ps.StartTimeSecond - shadow.StartTimeSecond + ps.DurationSecond + PERIOD_ALIGN_SECONDS;
                // Keeps the shadow inside the file length.
                if (shadow.StartTimeSecond + shadow.DurationSecond > m_fft.TotalTimeSeconds)
				{
                    shadow.DurationSecond = m_fft.TotalTimeSeconds - shadow.StartTimeSecond;
				}
                // When less than one period width (300 s) would remain after the shadow, the
                // shadow is extended to the file end; e.g. in a 1500 s file, a shadow ending at
                // 1310 leaves 190 s, so it becomes 690..1500.
                if (m_fft.TotalTimeSeconds - (shadow.StartTimeSecond + shadow.DurationSecond) < PERIOD_WIDTH_SECONDS)
				{
                    shadow.DurationSecond = m_fft.TotalTimeSeconds - shadow.StartTimeSecond;
				}
				m_colPeriodShadows.Add(shadow);
			}
			// Merging after building keeps m_colPeriodShadows sorted and free of overlaps for both
			// the period table and the shadow check.
			PeriodSectionMergeShadowSections();
		}

		/// <summary>
		/// Determine whether a user-marking can start from right-clicked pos.
		/// </summary>
		/// <param name="x"></param>
		/// <param name="startChunkId"></param>
		/// <returns></returns>
        private bool PeriodSectionCanMarkFromPos(int x, out int startChunkId)
		{
            // The chunk under x is converted to seconds, added to the time of day from the file
            // name, truncated to a whole second, and its offset from the truncated day start
            // becomes the start chunk. With a day start of 3600.4 s, 10 chunks per second and x =
            // 253 at one pixel per chunk: 3600.4 + 25.3 = 3625.7, truncated to 3625, offset 25 s,
            // start chunk 250. A mark is allowed only when that offset is not inside a shadow.
            int currentChunkId = x / m_pixelsPerChunk;                        /* current chunk id in the visible windows */
            int currentTimeSecond = (int)(m_timeScaleStartSeconds + currentChunkId/m_chunksPerSecond); /* current chunk position in seconds, including the offset in file name */
            int secondOfs = currentTimeSecond - (int)m_timeScaleStartSeconds;			/* time position offset in time-of-day */
            startChunkId = (int)(secondOfs * m_chunksPerSecond);
			return !PeriodSectionCheckInShadow(secondOfs);
		}
		
		/// <summary>
		/// Mark a 5-min period section at the perd section start mark chunk id.
		/// </summary>
		private void PeriodSectionMarkFromCurrentPos()
		{
            // Adds a PERIOD_WIDTH_SECONDS section starting at m_periodStartMarkChunkId, which
            // PeriodSectionCanMarkFromPos must have set; shadows are rebuilt before the table
            // because the table reads them.
            double startTime = m_periodStartMarkChunkId / m_chunksPerSecond;
			PeriodSection ps = new PeriodSection();
			ps.StartTimeSecond = startTime;
			ps.DurationSecond = PERIOD_WIDTH_SECONDS;
			m_colPeriods.Add(ps);
			PeriodSectionBuildShadow();
			PeriodSectionBuildTable();
			PeriodSectionChangedEvent(this, true);
			this.Invalidate();
		}
		/// <summary>
		/// Delete the 5-min period section at mark the right-clicked pos.
		/// </summary>
		/// <param name="x"></param>
		private bool PeriodSectionDeleteCurrentPos(int x)
		{
            // The chunk index under x divided by chunks per second gives seconds from the file
            // start; e.g. x = 600 at 2 pixels per chunk and 20 chunks per second gives 300 / 20 =
            // 15 s. Only a section that strictly contains that time is removed.
            double timePos = (x / m_pixelsPerChunk) / m_chunksPerSecond;
			bool found = false;
			foreach (PeriodSection ps in m_colPeriods)
			{
				if (timePos > ps.StartTimeSecond && timePos < ps.StartTimeSecond + ps.DurationSecond)
				{
					// Only the first containing section is removed; the break right after Remove
					// ends the enumeration before it would continue over the changed collection.
					m_colPeriods.Remove(ps);
					found = true;
					break;
				}
			}
			// Shadows, table, event and repaint follow only when a section was actually removed.
			if (found)
			{
				PeriodSectionBuildShadow();
				PeriodSectionBuildTable();
				PeriodSectionChangedEvent(this, true);
				this.Invalidate();
			}
			return found;
		}

		/// <summary>
		/// Any failure while opening or deserializing, including a missing file, is swallowed and
		/// gives null; the reader is closed either way.
		/// </summary>
		public static Collection<PeriodSection> PeriodSectionLoadFromXml(string xmlFile)
		{
			TextReader fileReader = null;
			Collection<PeriodSection> bt = null;
			try
			{
				XmlSerializer xmlSer = new XmlSerializer(typeof(Collection<PeriodSection>));
				fileReader = new StreamReader(xmlFile);
				bt = (Collection<PeriodSection>)xmlSer.Deserialize(fileReader);
			}
			catch
			{
			}
			finally
			{
				if (fileReader != null)
				{
					fileReader.Close();
				}
			}
			return bt;
		}

		/// <summary>
		/// Replaces the marked sections with the file's content, or leaves them empty when loading
		/// failed, then rebuilds shadows and table and reports a clean state. Returns whether the
		/// file could be read.
		/// </summary>
		public bool PeriodSectionDeserializeFromXml(string xmlFile)
		{
			Collection<PeriodSection> col = PeriodSectionLoadFromXml(xmlFile);
			m_colPeriods.Clear();
			if (col != null)
			{
				foreach (PeriodSection ps in col)
				{
					m_colPeriods.Add(ps);
				}
			}
			PeriodSectionBuildShadow();
			PeriodSectionBuildTable();
			PeriodSectionChangedEvent(this, false);
			return col != null;
		}

		/// <summary>
		/// Writes only the marked sections, since shadows are derived again on load. On success the
		/// clean state is reported; on any exception the result is false and no event is raised.
		/// </summary>
		public bool PeriodSectionSerializeToXml(string xmlFile)
		{
			bool ok = false;
			try
			{
				XmlSerializer xmlSer = new XmlSerializer(typeof(Collection<PeriodSection>));
				using (TextWriter fileWriter = new StreamWriter(xmlFile))
				{
					xmlSer.Serialize(fileWriter, m_colPeriods);
				}
				ok = true;
				PeriodSectionChangedEvent(this, false);
			}
			catch (Exception)
			{
				ok = false;
			}
			return ok;
		}

		#endregion
		#region mouse position track
		/// <summary>
		/// Translucent pen for the mouse tracking line; its dash style is set in InitMouseTracker.
		/// </summary>
		private Pen m_mousePositionPen = new Pen(Color.FromArgb(80, Color.LightGray));
		private void InitMouseTracker()
		{
			m_mousePositionPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
		}

		/// <summary>
		/// Draws the vertical tracking line at the last mouse X while the pointer is inside and
		/// remembers that position, which MouseMove invalidates on the next move to erase the old
		/// line.
		/// </summary>
		private void DrawMouseTracker(PaintEventArgs e)
		{
			if (m_mouseIsIn)
			{
				e.Graphics.DrawLine(m_mousePositionPen, m_mouseX, 0, m_mouseX, this.Height - 1);
				m_mouseLastX = m_mouseX;
				m_mouseLastY = m_mouseY;
			}
		}
		#endregion
		#region fft stuff
		private FftProc m_fft = new FftProc();
		private int m_totalChunks;
		private double m_chunksPerSecond;
		/// <summary>
		/// Bins per chunk are half this width, so 1024 gives 512 rows and, with both margins, a
		/// control height of 552 px in SetWindow.
		/// </summary>
		private int m_fftWindowWidth = 1024;				/* this means freq is in range 0 to 512 */
		/// <summary>
		/// Set when a background pre-process job is queued and cleared by do_PreProcess; IsBusy
		/// reports it.
		/// </summary>
		private bool m_preProcessStarted = false;
		/// <summary>
		/// Static, so this lock is shared by every instance of the control.
		/// </summary>
		private static readonly object m_preProcessLock = new object();
		public delegate void AnalyseInitEventHandler(object sender, int totalChunks);
		public delegate void AnalyseEventHandler(object sender, int currentChunkId);
		public event AnalyseInitEventHandler AnalyseInitEvent;
		public event AnalyseEventHandler AnalyseEvent;
		private void InitFftProc()
		{
			// Forwards the FFT progress events of m_fft to this control's own AnalyseInitEvent and
			// AnalyseEvent.
			m_fft.AnalyseInitEvent += new FftProc.AnalyseInitEventHandler(m_fft_AnalyseInitEvent);
			m_fft.AnalyseEvent += new FftProc.AnalyseEventHandler(m_fft_AnalyseEvent);
		}

		void m_fft_AnalyseInitEvent(object sender, int totalChunks)
		{
			AnalyseInitEvent(sender, totalChunks);
		}

		/// <summary>
		/// Get access to internal FFT object.
		/// </summary>
		public FftProc FftProcessor
		{
			get
			{
				return m_fft;
			}
		}

		void m_fft_AnalyseEvent(object sender, int currentChunkId)
		{
			AnalyseEvent(sender, currentChunkId);
		}

        /// <summary>
        /// Return wether the object is busy doing some processing.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return m_preProcessStarted;
            }
        }

		/// <summary>
		/// Do processing with current thread.
		/// </summary>
		public void ProcessWithThread()
		{
			// Prefers the cached FFT; only when no cache loads is the file processed, and a
			// failure is explained by the channel count (anything other than mono) or by a generic
			// format message. On success the cache is saved, the display dB range is copied from
			// the result and the palette is built, which painting needs. m_data_changed is set
			// whenever the first two checks pass.
			if (!m_fft.Inited)
			{
				return;
			}
			if (IsBusy)
			{
				MessageBox.Show("FFT in processing, please try later.", "Busy", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			if (!m_fft.LoadCachedFFT())
			{
				/* saved cache not available */
				m_fft.ProcessWithThread();
				if (!m_fft.Processed)
				{
					string msgReason = "";
					if (m_fft.WaveFormat.Channels != 1)
					{
						msgReason = "only one channel WAV file supported.";
					}
					else
					{
						msgReason = "unsupported file format.";
					}
					MessageBox.Show("Can't process wave file: " + msgReason, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
			if (m_fft.Processed)
			{
				m_fft.SaveFFTCache();
				m_dispMinDb = m_fft.m_minDb;
				m_dispMaxDb = m_fft.m_maxDb;
				CreateLinearPlattes(m_dispMinDb, m_dispMaxDb);
			}
			m_data_changed = true;
		}


		public void StartPreProcess(string waveFileName)
		{
			// Queues FFT processing of another wave file on the thread pool so that its cache is
			// ready later, using a separate FftProc that shares this control's progress
			// forwarding. Nothing is queued when a job is already running, the file has no
			// readable format, or a cache already exists.
			if (m_preProcessStarted)
			{
				return;
			}
			lock (m_preProcessLock)
			{
				FftProc fftTmp = new FftProc();
				fftTmp.AnalyseInitEvent += new FftProc.AnalyseInitEventHandler(m_fft_AnalyseInitEvent);
				fftTmp.AnalyseEvent += new FftProc.AnalyseEventHandler(m_fft_AnalyseEvent);
				fftTmp.WaveFile = waveFileName;
				if (fftTmp.WaveFormat != null)
				{
					fftTmp.Window = m_fftWindowWidth;
					if (!fftTmp.IsCacheExist())
					{
						m_preProcessStarted = true;
						System.Threading.ThreadPool.QueueUserWorkItem(do_PreProcess, fftTmp);
					}
				}
			}
		}

		private void do_PreProcess(object context)
		{
			// Runs on a pool thread: processes, saves the cache on success, frees the FFTW
			// resources and clears the busy flag under the lock. The result reaches this view only
			// through the saved cache; m_fft is not touched here.
			FftProc fft = (FftProc)context;
			fft.ProcessWithThread();
			if (fft.Processed)
			{
				fft.SaveFFTCache();
			}
            fft.FreeFftw();
			lock (m_preProcessLock)
			{
				m_preProcessStarted = false;
			}
		}

		public void SetWindow(int window)
		{
			// Applies a new FFT window and derives everything that depends on it: chunk count,
			// control height (window / 2 plus both margins), width (chunks times pixels per chunk)
			// and chunks per second. The scale, shadows and period table are recomputed afterwards
			// because all of them read m_chunksPerSecond and m_totalChunks.
			m_fft.Window = window;
			m_fftWindowWidth = window;
			m_totalChunks = m_fft.TotalChunks;
			this.Height = m_fftWindowWidth / 2 + TOP_MARGIN + BOTTOM_MARGIN;
			this.Width = m_totalChunks * m_pixelsPerChunk;
            m_chunksPerSecond = m_fft.TotalChunks / m_fft.TotalTimeSeconds;				//Chunk time unit
			TimeLineAdjustScale();
			PeriodSectionBuildShadow();
			PeriodSectionBuildTable();
		}

		public int GetWindow()
		{
			return m_fftWindowWidth;
		}
		#endregion
		#region functions for tag
		/// <summary>
		/// True while the user is drawing a new tag rectangle; entered with T, with a Ctrl+left
		/// press or from the Add Tag menu.
		/// </summary>
		bool m_tagMarking = false;
		/// <summary>
		/// Start corner of the drag; X = -1 means marking mode is on but no press has happened yet.
		/// </summary>
		Point m_tagMarkStartPoint;
		Point m_tagMarkEndPoint;
		Rectangle m_tagNewTagRect;
		Cursor m_tagCursor;
		bool m_tagDirty = false;
		public bool TagLocked
		{
			get;
			set;
		}
		/// <summary>
		/// Setting this property always raises TagChangedEvent, even when the value does not
		/// change.
		/// </summary>
		private bool TagChanged
		{
			get
			{
				return m_tagDirty;
			}
			set
			{
				m_tagDirty = value;
				TagChangedEvent(this, value);
			}
		}
		public delegate void TagChangedEventHandler(object sender, bool dirty);
		public event TagChangedEventHandler TagChangedEvent;
		public event TagPlayEventHandler TagPlayEvent;
        /// <summary>
        /// Session whose records produced the current tags in wave-library mode; ReBuildWaveLib and
        /// DrawWaveLibTagInfo read it.
        /// </summary>
        ExportWaveSession m_waveLibSession = null;
		void InitTagDrawing()
		{
			m_tagMarkingOutRectPen.Width = 1;
			m_tagMarkingOutRectPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
			m_tagOutRectPen.Width = 1;
			m_tagOutRectPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
			m_tagOutRectPen.Color = Color.FromArgb(128, Color.GhostWhite);
			// Loads the aiming cursor from a resource embedded next to this type.
			m_tagCursor = new Cursor(this.GetType(), "cur_aim.cur");
		}
		LinkedList<BirdTag> m_tagList = new LinkedList<BirdTag>();
		public LinkedList<BirdTag> TagList
		{
			get
			{
				return m_tagList;
			}
		}
		/*helpers*/
		/// <summary>
		/// Save bird tags to xml file.
		/// </summary>
		/// <param name="xmlFile"></param>
		/// <returns></returns>
		public bool TagSerializeTagsToXml(string xmlFile)
		{
			// Each tag's frequency bounds are recomputed from its rows before writing: FreqLow
			// from Y1 and FreqHigh from Y0, each as row times chunks per second times 2; e.g. 20
			// chunks per second and Y1 = 100 gives 4000. The tag objects themselves are updated. A
			// successful write clears the changed state; any exception gives false.
			bool ok = false;
			try
			{
				Collection<BirdTag> colBirdTags = new Collection<BirdTag>();
				foreach (BirdTag bt in m_tagList)
				{
					bt.FreqLow = m_chunksPerSecond * bt.Y1 * 2; /*here the chunk per sec = 1/2 of sapling rate*/
					bt.FreqHigh = m_chunksPerSecond * bt.Y0 * 2;
					colBirdTags.Add(bt);
				}
				XmlSerializer xmlSer = new XmlSerializer(typeof(Collection<BirdTag>));
				using (TextWriter fileWriter = new StreamWriter(xmlFile))
				{
					xmlSer.Serialize(fileWriter, colBirdTags);
				}
				ok = true;
				TagChanged = false;
			}
			catch (Exception)
			{
				ok = false;
			}
			return ok;
		}

		public static Collection<BirdTag> TagBirdtagLoadFromXml(string xmlFile)
		{
			// Returns an empty collection when the file does not exist; other read or parse errors
			// are not caught here and reach the caller.
			XmlSerializer xmlSer = new XmlSerializer(typeof(Collection<BirdTag>));
			TextReader fileReader = null;
			Collection<BirdTag> bt = null;
			try
			{
				fileReader = new StreamReader(xmlFile);
				bt = (Collection<BirdTag>)xmlSer.Deserialize(fileReader);
			}
			catch (FileNotFoundException)
			{
			}
			finally
			{
				if (fileReader != null)
				{
					fileReader.Close();
				}
			}
			if (bt != null)
			{
				return bt;
			}
			return new Collection<BirdTag>();
		}

		public static Collection<BirdTagData> ToTagDataCol(Collection<BirdTag> tags)
		{
			// Builds a new collection typed as BirdTagData that holds the given tags in order.
			Collection<BirdTagData> tagsData = new Collection<BirdTagData>();
			foreach (BirdTag bt in tags)
			{
				tagsData.Add(bt);
			}
			return tagsData;
		}

		public bool TagDeseializeTagsFromXml(string xmlFile)
		{
			// Clears the current tags first, so a failed load leaves none. For each loaded tag the
			// rows are derived back from the stored frequencies, the inverse of
			// TagSerializeTagsToXml (4000 / (2 × 20) gives row 100), and the label is the species
			// name, or "C:" plus the code when the species list lacks it. Afterwards the list is
			// sorted by time, selection and drag state are reset and the state is clean.
			bool ok = false;
			m_tagList.Clear();
			try
			{
				Collection<BirdTag> colBirdstags = TagBirdtagLoadFromXml(xmlFile);
				foreach (BirdTag bt in colBirdstags)
				{
					bt.Y1 = (int)(bt.FreqLow / (2 * m_chunksPerSecond)); /*chunks per second = 0.5 sampling rate*/
					bt.Y0 = (int)(bt.FreqHigh / (2 * m_chunksPerSecond));
					bt.UpdateVRect();
					m_tagList.AddLast(bt);
					BirdInfo bi = Species.FindBird(bt.Code);
					if (bi == null)
					{
						bt.Text = "C:" + bt.Code;
					}
					else
					{
						bt.Text = bi.Name;
					}
				}
				TagSortTagList();
				ok = true;
				TagUnSelectAllTags();
				m_tagOnTheMove = null;
				m_tagSelected = null;
				TagChanged = false;
				this.Invalidate();
			}
			catch (Exception)
			{
				ok = false;
			}
			return ok;
		}

        public bool LoadWaveLibSessionData(ExportWaveSession session, string recordFileName)
        {
			// Rebuilds the tag list from a wave-library session in which tag segments lie end to
			// end: each tag's time is the start of its slot plus its own offset, and the next slot
			// begins after its total and silence samples. At 22050 Hz, a first tag of 44100
			// samples plus 22050 of silence puts the second slot at 66150 / 22050 = 3 s. Each tag
			// gets a running index, written into both the view tag and the session tag, which
			// ReBuildWaveLib uses to pair them.
			bool ok = false;
			m_tagList.Clear();
            int originSample = 0;
            double absoluteStartTime = 0;
            int tagId = 0;
			try
			{
                foreach (ExportWaveRecord record in session.Records)
                {
                    foreach (ExportWaveBirdTag tag in record.Tags)
                    {
                        BirdTag bt = new BirdTag();
                        bt.Code = tag.Code;
                        bt.Duration = (double)tag.DurationSamples / record.SampleRate;
                        bt.FreqHigh = tag.FreqHigh;
                        bt.FreqLow = tag.FreqLow;
                        bt.TimeSecond = absoluteStartTime + (double)tag.OffsetSamples/record.SampleRate;
                        bt.TagIdx = tagId;
                        tag.TagIdx = tagId;
                        tagId++;
						m_tagList.AddLast(bt);
						bt.Y1 = (int)(bt.FreqLow / (2 * m_chunksPerSecond)); /*chunks per second = 0.5 sampling rate*/
						bt.Y0 = (int)(bt.FreqHigh / (2 * m_chunksPerSecond));
						bt.UpdateVRect();
						
						BirdInfo bi = this.Species.FindBird(bt.Code);
						if (bi == null)
						{
							bt.Text = "C:" + bt.Code;
						}
						else
						{
							bt.Text = bi.Name;
						}
                        originSample += tag.TotalSamples + tag.SilenceSamples;
                        absoluteStartTime = (double)originSample / record.SampleRate;
                    }
				}
				TagSortTagList();
				ok = true;
				TagUnSelectAllTags();
				m_tagOnTheMove = null;
				m_tagSelected = null;
                m_waveLibSession = session;
				TagChanged = false;
				this.Invalidate();
			}
			catch (Exception)
			{
				ok = false;
			}
			return ok;
        }
        
        BirdTag GetTagByIdx(int tagIdx)
        {
            // Linear search; returns the first tag with that index, or null.
            BirdTag rt = null;
            foreach (BirdTag t in  m_tagList)
            {
                if (t.TagIdx == tagIdx)
                {
                    rt = t;
                    break;
                }
            }
            return rt;
        }

        bool ReBuildWaveLib(string recordFileName)
        {
            // Writes a new wave file into the temp folder, copying the samples of each tag slot
            // whose view tag exists and is not Marked, and reading past the rest. Skipped tags are
            // removed from the session, the session's serialized form is stored as the file's info
            // data, and the temp file then replaces the record file.
            bool ok = false;
            WaveFileReader waveRd = null;
            WaveFileWriter waveWr = null;
            string tmpFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".wave");
            try
            {
                waveRd = new WaveFileReader(recordFileName);
                float waveSample;
                WaveFormat wf = waveRd.WaveFormat;
                waveWr = new WaveFileWriter(tmpFile, wf);
                foreach (ExportWaveRecord record in m_waveLibSession.Records)
                {
                    // Tags to drop are collected here and removed after the inner loop, because
                    // removing from record.Tags while enumerating it would throw.
                    Collection<ExportWaveBirdTag> bl = new Collection<ExportWaveBirdTag>();
                    foreach (ExportWaveBirdTag tag in record.Tags)
                    {
                        BirdTag t = GetTagByIdx(tag.TagIdx);
                        if (t != null && t.Marked == false)
                        {
                            // A slot spans the tag's samples plus the silence after it, the same
                            // layout LoadWaveLibSessionData uses.
                            for (int i = 0; i < tag.TotalSamples + tag.SilenceSamples; i++)
                            {
                                waveRd.TryReadFloat(out waveSample);
                                waveWr.WriteSample(waveSample);
                            }
                        }
                        else
                        {
 				            for (int i = 0; i < tag.TotalSamples + tag.SilenceSamples; i++)
				            {
                                waveRd.TryReadFloat(out waveSample);
				            }
                            bl.Add(tag);
                        }
                    }
                    foreach (ExportWaveBirdTag tag in bl)
                    {
                        record.Tags.Remove(tag);
                    }
                }
                string jsonString = m_waveLibSession.SerializeToString();
                if (jsonString != null && jsonString.Length > 0)
                {
                    waveWr.InfoData = jsonString;
                }
                // Both files are closed before the copy so that the new file is complete and the
                // record file is no longer held open.
                waveWr.Close();
                waveRd.Close();
                File.Copy(tmpFile, recordFileName, true);
                File.Delete(tmpFile);
                ok = true;
            }
            catch (Exception ex)
            {
                // On any failure the reader and writer are closed, the temp file is removed, the
                // error is shown and false is returned.
                if (waveRd != null)
                {
                    waveRd.Close();
                }
                if (waveWr != null)
                {
                    try
                    {
                        waveWr.Close();
                    }
                    catch (IOException)
                    {
                        /* the write that failed, failing again: the message below tells it */
                    }
                    File.Delete(tmpFile);
                }
                MessageBox.Show("Failed to save changes to file: \"" + recordFileName + "\"\r\n\r\n" + ex.ToString(), "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return ok;
        }
        /// <summary>
        /// Save modified wave file.
        /// </summary>
        /// <param name="recordFileName"></param>
        /// <returns></returns>
        bool SaveWaveLibSessionData(string recordFileName)
        {
            // Acts only when tags changed: Cancel and No both give false, and Yes rebuilds the
            // file and returns the rebuild's result.
            bool ok = false;
            if (this.TagChanged)
            {
				DialogResult dr = MessageBox.Show("Do you want to remove records that marked as 'delete' ?", "Save Changes", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (dr == System.Windows.Forms.DialogResult.Cancel)
                {
                    return false;
                }
                if (dr == System.Windows.Forms.DialogResult.Yes)
                {
                    ok = ReBuildWaveLib(recordFileName);
                }
            }
            return ok;
		}

		void TagDrawTagMarking(PaintEventArgs e)
		{
			// Draws the marking rectangle only after a press has set a start point; one pixel is
			// taken off width and height because GDI+ outlines extend one pixel past the
			// rectangle's size.
			if (m_tagMarking)
			{
				if (m_tagMarkStartPoint.X >= 0)
				{
					Rectangle r = UtilMakeRectFromPoints(m_tagMarkStartPoint, m_tagMarkEndPoint);
					e.Graphics.FillRectangle(m_tagSelectedBrush, r);
					r.Width--;
					r.Height--;
					e.Graphics.DrawRectangle(m_tagMarkingOutRectPen, r);
				}
			}
		}

		/// <summary>
		/// Brushes, pens and fonts are created once and reused on every paint.
		/// </summary>
		SolidBrush m_tagSelectedBrush = new SolidBrush(Color.FromArgb(128, Color.LightGray));
		SolidBrush m_tagPlayBarBrush = new SolidBrush(Color.FromArgb(30, Color.DarkMagenta));
		SolidBrush m_tagBrush = new SolidBrush(Color.FromArgb(64, Color.LightGray));
		Font m_tagFont = new Font("Arial", 8, FontStyle.Bold);
		SolidBrush m_tagTextBrush = new SolidBrush(Color.Yellow);
		StringFormat m_tagFormat = new StringFormat();
		
		Pen m_tagOutRectPen = new Pen(Color.FromArgb(128, Color.GhostWhite));
		Pen m_tagMarkingOutRectPen = new Pen(Color.FromArgb(128, Color.OrangeRed));
		SolidBrush m_tagDragBrush = new SolidBrush(Color.FromArgb(128, Color.Yellow));
        SolidBrush m_waveLibTagInfoTextBrush = new SolidBrush(Color.FromArgb(255, Color.Black));
        Font m_waveLibTagInfoFont = new Font("Arial", 8, FontStyle.Regular);
        StringFormat m_waveLibTagInfoTextFormat = new StringFormat(StringFormatFlags.DirectionVertical);
		void TagDrawTags(PaintEventArgs e)
		{
			// Counts tags per label first, then numbers them in list order, which is time order,
			// to draw labels such as "name (2/5)". Every tag's rate and shape are refreshed on
			// each paint so that zoom changes take effect, while outline and fill are drawn only
			// for tags intersecting the clip area.
			if (m_tagList != null)
			{
				Dictionary<string, int> dictTotal = new Dictionary<string, int>();
				Dictionary<string, int> dictIndex = new Dictionary<string, int>();
				foreach (BirdTag t in m_tagList)
				{
					int count = 0;
					dictTotal.TryGetValue(t.Text, out count);
					dictTotal[t.Text] = count + 1;
				}
				foreach (BirdTag t in m_tagList)
				{
					int index = 0;
					dictIndex.TryGetValue(t.Text, out index);
					dictIndex[t.Text] = index + 1;
					t.SetRate(PixelsPerChunk * ChunksPerSecond);
					t.UpdateShape(e.Graphics);
					if (e.ClipRectangle.IntersectsWith(t.GetOutRect()))
					{
						Rectangle r = new Rectangle();
						Rectangle tr = t.GetTagRect();
						r.X = tr.X;
						r.Y = tr.Y;
						r.Width = tr.Width - 1;
						r.Height = tr.Height - 1;
						if (t.Selected)
						{
							// The shared pen's dash style is switched for each tag, with selected
							// tags dashed.
							m_tagOutRectPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
						}
						else
						{
							m_tagOutRectPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
						}
						e.Graphics.DrawRectangle(m_tagOutRectPen, r);
						// The fill is shrunk by one pixel so that it does not cover the outline.
						r.X += 1;
						r.Y += 1;
						r.Width -= 1;
						r.Height -= 1;
						if (t.Selected)
						{
							e.Graphics.FillRectangle(m_tagSelectedBrush, r);
							e.Graphics.FillEllipse(m_tagDragBrush, t.GetDragRect());
						}
						else
						{
							e.Graphics.FillRectangle(m_tagBrush, r);
						}
					}
					Point pr = new Point();
					pr.X = t.GetPlayRect().X;
					pr.Y = t.GetPlayRect().Y;
					// The stop icon shows on a playing tag, the speaker icon on a selected or
					// hovered one.
					if (t.IsPlaying)
					{
						e.Graphics.DrawImage(Resources.media_playback_stop_2, pr);
					}
					else if (t.Selected || t.Active)
					{
						e.Graphics.DrawImage(Resources.audio_volume_high, pr); 
					}
                    // In wave-library mode a cross 18 px from the right edge shows that a tag is
                    // marked for deletion.
                    if (this.WaveLibMode && t.Marked)
                    {
                        pr.X = t.GetTagRect().X + t.GetTagRect().Width - 18;
                        pr.Y = t.GetTagRect().Y + 2;
                        e.Graphics.DrawImage(Resources.cross, pr);
                    }
					e.Graphics.DrawString(t.Text + string.Format(" ({0}/{1})", dictIndex[t.Text], dictTotal[t.Text]), m_tagFont, m_tagTextBrush, t.GetTextRect().X, t.GetTextRect().Y);
                }
			}
		}

		void TagAddTag(string code, Rectangle r)
		{
			// The label falls back to "C:" plus the code when the species list lacks it.
			// UpdateShape needs a Graphics, so a temporary one is taken from the control. The list
			// is re-sorted and the changed state set.
			BirdTag newTag = new BirdTag();
			BirdInfo bi = this.Species.FindBird(code);
			newTag.Code = code;
			newTag.Text = bi == null ? "C:" + code : bi.Name;
			newTag.InitTag(r, PixelsPerChunk * ChunksPerSecond);
			using (Graphics g = this.CreateGraphics())
			{
				newTag.UpdateShape(g);
			}
			m_tagList.AddLast(newTag);
			TagSortTagList();
			this.TagChanged = true;
			this.Invalidate(newTag.GetOutRect());
		}

		void TagSortTagList()
		{
			// Stable ascending sort by TimeSecond; the deferred query reads m_tagList, so the
			// results are copied out before the list is cleared and refilled.
			var orderList = from t in m_tagList
					   orderby t.TimeSecond ascending
					   select t;
			ArrayList sortList = new ArrayList();
			foreach (BirdTag t in orderList)
			{
				sortList.Add(t);
			}
			m_tagList.Clear();
			foreach (BirdTag t in sortList)
			{
				m_tagList.AddLast(t);
				this.Invalidate(t.GetOutRect());
			}
		}

		void TagRemove(BirdTag t)
		{
			if (t != null)
			{
				Rectangle inv = t.GetOutRect();
				m_tagList.Remove(t);
				this.TagChanged = true;
				this.Invalidate(inv);
			}
		}

		void TagUpdatePosition(BirdTag t, Rectangle r)
		{
			// A new position can change a tag's time, so the list is re-sorted; nothing happens
			// when the rectangle is unchanged.
			if (!t.GetVRect().Equals(r))
			{
				t.InitTag(r, PixelsPerChunk * ChunksPerSecond);
				TagSortTagList();
				this.TagChanged = true;
			}
		}

		void TagUpdateSize(BirdTag t, Rectangle r)
		{
			// Resizing keeps the left edge and so the time, so no re-sort is needed.
			if (!t.GetVRect().Equals(r))
			{
				t.InitTag(r, PixelsPerChunk * ChunksPerSecond);
				this.TagChanged = true;
			}
		}

		Rectangle TagGetResizHolderRect(BirdTag t)
		{
			return t.GetDragRect();
		}

		void TagChangeSelect(BirdTag t, bool val)
		{
			// Clears every selection first, so at most one tag is selected afterwards.
			TagUnSelectAllTags();
			if (t.Selected != val)
			{
				t.Selected = val;
				Rectangle ir = t.GetOutRect();
				this.Invalidate(ir);
			}
		}

		void TagChangeActive(BirdTag t, bool val)
		{
			// Same as TagChangeSelect but for the Active hover state used while tags are locked.
			TagUnActiveAllTags();
			if (t.Active != val)
			{
				t.Active = val;
				Rectangle ir = t.GetOutRect();
				this.Invalidate(ir);
			}
		}

		void TagUnSelectAllTags()
		{
			foreach (BirdTag t in m_tagList)
			{
				if (t.Selected)
				{
					t.Selected = false;
					Rectangle ir = t.GetOutRect();
					this.Invalidate(ir);
				}
			}
		}

		void TagUnActiveAllTags()
		{
			foreach (BirdTag t in m_tagList)
			{
				if (t.Active)
				{
					t.Active = false;
					Rectangle ir = t.GetOutRect();
					this.Invalidate(ir);
				}
			}
		}
		public void TagStopPlayAllTags()
		{
			foreach (BirdTag t in m_tagList)
			{
				if (t.IsPlaying)
				{
					t.IsPlaying = false;
					Rectangle ir = t.GetOutRect();
					this.Invalidate(ir);
				}
			}
		}

		BirdTag TagGetAt(int x, int y)
		{
			// Returns the first tag in time order whose tag rectangle contains the point, or null.
			foreach (BirdTag t in m_tagList)
			{
				if (t.GetTagRect().Contains(x, y))
				{
					return t;
				}
			}
			return null;
		}

		void TagEnterMarkingMode()
		{
			// Raises MouseClickEvent with -1, the same value the right-click path sends, then
			// enters marking with no start point yet.
			this.MouseClickEvent(this, -1);
			m_tagMarking = true;
			m_tagMarkStartPoint.X = -1;
			this.Cursor = m_tagCursor;
		}

		void TagLeaveMarkingMode()
		{
			// Ctrl is reset because a Ctrl+left press enters marking mode; the cursor is restored
			// only when it is still the aiming cursor.
			m_ctrlDown = false;
			m_tagMarking = false;
			if (this.Cursor == m_tagCursor)
			{
				this.Cursor = Cursors.Default;
			}
		}

		void TagProcessTagMarkingKeyPress()
		{
			// T toggles marking mode unless tags are locked, in which case a message is shown
			// instead.
			if (!TagLocked)
			{
				if (m_tagMarking)
				{
					TagLeaveMarkingMode();
				}
				else
				{
					TagEnterMarkingMode();
				}
			}
			else
			{
				MessageBox.Show("Workfile locked !", "Lock", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		void TagUpdateMarkingTag(MouseEventArgs e)
		{
			Rectangle oldr = UtilMakeRectFromPoints(m_tagMarkStartPoint, m_tagMarkEndPoint);
			m_tagMarkEndPoint.X = e.X;
			m_tagMarkEndPoint.Y = e.Y;
			Rectangle newr = UtilMakeRectFromPoints(m_tagMarkStartPoint, m_tagMarkEndPoint);
			// Invalidates the union of the old and new rectangles so that the area the rectangle
			// shrinks away from is repainted.
			this.Invalidate(Rectangle.Union(oldr, newr));
		}

		void TagUpdateMovingTag(MouseEventArgs e)
		{
			Rectangle oldr = m_tagOnTheMove.GetVRect();
			Rectangle oldRect = m_tagOnTheMove.GetOutRect();
			Rectangle newr = new Rectangle();
			// The new position is the tag's position at press time plus the mouse movement since
			// the press; e.g. tag at (100, 50), press at (120, 60) and mouse at (150, 70) give
			// (130, 60). The outer rectangle moves by the same offset, and both old and new areas
			// are repainted.
			newr.X = m_tagDragStart.X + (e.X - m_tagDragMouseStart.X);
			newr.Y = m_tagDragStart.Y + (e.Y - m_tagDragMouseStart.Y);
			newr.Width = oldr.Width;
			newr.Height = oldr.Height;
			Rectangle newRect = new Rectangle();
			newRect.X = oldRect.X + newr.X - oldr.X;
			newRect.Y = oldRect.Y + newr.Y - oldr.Y;
			newRect.Width = oldRect.Width;
			newRect.Height = oldRect.Height;
			TagUpdatePosition(m_tagOnTheMove, newr);
			if (this.Cursor != Cursors.SizeAll)
			{
				this.Cursor = Cursors.SizeAll;
			}
			this.Invalidate(Rectangle.Union(oldRect, newRect));
		}

		void TagUpdateResizingTag(MouseEventArgs e)
		{
			Rectangle oldRect = m_tagOnTheMove.GetOutRect();
			Rectangle oldVr = m_tagOnTheMove.GetVRect();
			Rectangle newVr = new Rectangle();
			newVr.X = oldVr.X;
			newVr.Y = oldVr.Y;
			// The new size is the size at press time plus the mouse movement; e.g. 40 × 30 with
			// the press at (200, 100) and the mouse at (210, 95) gives 50 × 25. Zero or negative
			// widths and heights are ignored, so the tag is never flipped or collapsed.
			newVr.Width = e.X + m_tagShape.X - m_tagDragMouseStart.X;
			newVr.Height = e.Y + m_tagShape.Y - m_tagDragMouseStart.Y;
			Rectangle r2 = new Rectangle();
			r2.X = oldRect.X;
			r2.Y = oldRect.Y;
			r2.Width = oldRect.Width + (newVr.Width - oldVr.Width);
			r2.Height = oldRect.Height + (newVr.Height - oldVr.Height);
			if (this.Cursor != Cursors.SizeNWSE)
			{
				this.Cursor = Cursors.SizeNWSE;
			}
			if ((newVr.Width > 0) && (newVr.Height > 0))
			{
				TagUpdateSize(m_tagOnTheMove, newVr);
				this.Invalidate(Rectangle.Union(oldRect, r2));
			}
		}

		void TagOnMarkFinish(MouseEventArgs e)
		{
			Point p1 = m_tagMarkStartPoint;
			Point p2 = new Point(e.X, e.Y);
			m_tagNewTagRect = UtilMakeRectFromPoints(p1, p2);
			// Rectangles narrower or lower than 3 px count as a stray click and end marking;
			// otherwise the species dialog decides whether a tag is added.
			if ((m_tagNewTagRect.Width < 3) || (m_tagNewTagRect.Height < 3))
			{
				TagLeaveMarkingMode();
				return;
			}
			ShowBirdSelectWindow();
		}

		void TagProcessMouseUpEvent(MouseEventArgs e)
		{
			if (m_tagMarking)
			{
				TagOnMarkFinish(e);
			}
			else
			{
				// A release while moving or resizing applies one last update at the release point
				// before the drag state is cleared.
				if (m_tagIsMoving || m_tagIsResizing)
				{
					if (m_tagOnTheMove != null)
					{
						if (m_tagIsMoving)
						{
							TagUpdateMovingTag(e);
						}
						else if (m_tagIsResizing)
						{
							TagUpdateResizingTag(e);
						}
						m_tagIsMoving = false;
						m_tagIsResizing = false;
						m_tagOnTheMove = null;
						this.Cursor = Cursors.Default;
					}
				}
			}
		}

        void DrawWaveLibTagInfo(PaintEventArgs e)
        {
            // Draws the record file name, offset and operator/reviewer text vertically in the
            // silence gap after each tag. The gap starts at the running sample count plus the
            // tag's samples over the record's sample rate, scaled by ChunksPerSecond times
            // PixelsPerChunk; e.g. 66150 plus 44100 samples at 22050 Hz is 5 s. The offset shown
            // is the time parsed from the record's file name plus the tag's origin time.
            long totalOffsetSamples = 0;
            double pixelsPerSample = ChunksPerSecond*PixelsPerChunk;
            foreach (ExportWaveRecord record in m_waveLibSession.Records)
            {
                foreach (ExportWaveBirdTag tag in record.Tags)
                {
                    double absoluteStartTime = (double)(totalOffsetSamples + tag.TotalSamples) / record.SampleRate;
                    int rectX = (int)(pixelsPerSample * absoluteStartTime);
                    int rectWidth = (int)(tag.SilenceSamples*pixelsPerSample/record.SampleRate);
                    Rectangle pr = new Rectangle(rectX, 0, rectWidth, this.Height);
                    if (e.ClipRectangle.IntersectsWith(pr) == true)
                    {
                        DateTime rt;
                        double ss;
                        Util.MiscHelper.ExtractStartTimeFromFileName(record.RecordWaveFileName, out ss, out rt);
                        string tagInfo = "Record file: " + record.RecordWaveFileName ;
                        tagInfo+= ", Offset: " + Util.MiscHelper.FormatTimeSecond(ss + tag.OriginTimeSecond);
                        // Text starts at y 21, just below the top margin; the second column sits
                        // 11 px right of the first.
                        e.Graphics.DrawString(tagInfo, m_waveLibTagInfoFont, m_waveLibTagInfoTextBrush, (float)rectX + 1, 21, m_waveLibTagInfoTextFormat);
                        tagInfo = String.Format("Operator: {0}, Reviewer: {1}", (record.Operator != null && record.Operator.Length > 0) ? record.Operator : "NONE", (record.Reviewer != null && record.Reviewer.Length > 0) ? record.Reviewer : "NONE");
                        e.Graphics.DrawString(tagInfo, m_waveLibTagInfoFont, m_waveLibTagInfoTextBrush, (float)rectX + 12, 21, m_waveLibTagInfoTextFormat);
                    }
                    totalOffsetSamples += tag.TotalSamples + tag.SilenceSamples;
                }
            }
        }


		#endregion
		#region tagging methods
		/// <summary>
		/// Species database used for tag names, lookups and the add-tag menus; it must be set
		/// before tags are loaded or added.
		/// </summary>
		public BirdDb Species
		{
			get;
			set;
		}
		public bool WaveLibMode
		{
            get
            {
                return m_waveLibMode;
            }
            set
            {
                m_waveLibMode = value;
            }
		}
		#endregion
		#region time scale stuffs
		/// <summary>
		/// Seconds of the day parsed from the wave file name; added to the time-scale labels and
		/// used by period marking.
		/// </summary>
		double m_timeScaleStartSeconds;						/* start time of the display */
		bool m_timeScaleShowDate = false;					/* if the current file starts with a valid name */
		DateTime m_timeScaleDateTime;
		/// <summary>
		/// Two brushes each, indexed by a flag that alternates every second, so the strip bars show
		/// second boundaries.
		/// </summary>
		SolidBrush[] m_timeStripBarBrush = new SolidBrush[2];
		SolidBrush[] m_timeStripBarBrushInPeriod = new SolidBrush[2];
		SolidBrush[] m_timeStripBarBrushInShadow = new SolidBrush[2];
		bool m_enableAutoTimeScale = true;
		const int FIXED_TIME_LINE_INTERVAL_SECOND = 10;
		const int AUTO_TIME_LINE_WIDTH = 300;			/* measured in pixels */
		int m_timeLineIntervalSeconds = 30;
		private Font m_timeTextFont = new Font("Arial", 9);
		private SolidBrush m_timeTextBrush = new SolidBrush(Color.FromArgb(128, Color.White));
		private StringFormat m_timeTextFormat = new StringFormat(StringFormatFlags.DirectionVertical);
		private bool m_showTimeScale = true;
		private Pen m_timeLinePen = new Pen(Color.FromArgb(32, Color.LightYellow));

		public TimeSpan GetRecordStartTimeOfTheDay()
		{
			return TimeSpan.FromSeconds(m_timeScaleStartSeconds);
		}

		void InitTimeScale()
		{
			this.KeyPress += new KeyPressEventHandler(VisualSpectrumView_KeyPressTimeScale);
		}

		void VisualSpectrumView_KeyPressTimeScale(object sender, KeyPressEventArgs e)
		{
			// S toggles the time scale on and off.
			if (e.KeyChar == 's' || e.KeyChar == 'S')
			{
				m_showTimeScale = !(m_showTimeScale);
				this.Invalidate();
			}
		}

		void TimeLineExtractStartTimeFromFileName(string fileName)
		{
			bool gotTime = Util.MiscHelper.ExtractStartTimeFromFileName(fileName, out m_timeScaleStartSeconds, out m_timeScaleDateTime);
			m_timeScaleShowDate = gotTime;
		}

		void TimeLineAdjustScale()
		{
			// Picks the label interval: start at 30 s and step down by 5 s while one interval is
			// wider than 300 px, never going below 5 s. At 20 chunks per second and 1 px per
			// chunk, 600, 500 and 400 px are too wide and 15 s (300 px) is kept. At 100 chunks per
			// second the loop reaches 0 s and the floor restores 5 s.
			if (!m_enableAutoTimeScale)
			{
				m_timeLineIntervalSeconds = FIXED_TIME_LINE_INTERVAL_SECOND;
				return;
			}
            m_timeLineIntervalSeconds = AUTO_TIME_LINE_WIDTH/10;
            while (m_timeLineIntervalSeconds * m_chunksPerSecond * m_pixelsPerChunk > AUTO_TIME_LINE_WIDTH)
			{
				m_timeLineIntervalSeconds -= 5;
			}
			if (m_timeLineIntervalSeconds < 5)
			{
				m_timeLineIntervalSeconds = 5;
			}
		}

		/// <summary>
		/// Draw time scale on the background.
		/// </summary>
		/// <param name="e"></param>
		void TimeLineDrawScale(PaintEventArgs e)
		{
			if (!m_showTimeScale)
			{
				return;
			}
			int secondsX = 0;
			// Labels are absolute times of day: the first visible chunk in seconds plus the day
			// start.
			double beginSecond = m_startChunkId / m_chunksPerSecond + m_timeScaleStartSeconds; /* in seconds */
			double pixelsPerSecond = m_chunksPerSecond * m_pixelsPerChunk;	/* pixels per chunk * chunks per second = pixels per second */
			int seconds = (int)beginSecond;
			// Rounds up to the next multiple of the interval; e.g. 3607.3 s with 15 s steps starts
			// at 3615, drawn (3615 − 3607.3) × pixels per second from the left.
			if (seconds % m_timeLineIntervalSeconds != 0)
			{
				seconds += m_timeLineIntervalSeconds - seconds % m_timeLineIntervalSeconds;
			}
			// Stops at the file end or past the control's right edge.
			while (seconds < (int)(m_fft.TotalTimeSeconds + m_timeScaleStartSeconds))
			{
				secondsX = (int)((seconds - beginSecond) * pixelsPerSecond);
				if (secondsX > this.Width)
				{
					break;
				}
				if (ClipWithin(e, secondsX, 15))
				{
					TimeSpan ts = new TimeSpan(0, 0, seconds);
					string timeStr = ts.ToString();
					// The vertical text is placed so that it ends just above the bottom margin,
					// estimating 7 px per character.
					e.Graphics.DrawString(timeStr, m_timeTextFont, m_timeTextBrush, secondsX, this.Height - (timeStr.Length * 7 + BOTTOM_MARGIN + 1), m_timeTextFormat);
					e.Graphics.DrawLine(m_timeLinePen, secondsX, TOP_MARGIN, secondsX, this.Height - BOTTOM_MARGIN - 1);
				}
				seconds += m_timeLineIntervalSeconds;
			}
		}

		/// <summary>
		/// Convert visible pos to absolute time of day in seconds.
		/// </summary>
		/// <param name="x"></param>
		/// <returns></returns>
		double TimeLineGetAbsSecondsFromPos(int x)
		{
			// Negative positions give 0.
			if (x < 0)
			{
				return 0.0;
			}
			return m_timeScaleStartSeconds + TimeLineGetOfsSecondsFromPos(x);
		}

		/// <summary>
		/// Convert visible pos to time offset in seconds.
		/// </summary>
		/// <param name="x"></param>
		/// <returns></returns>
		double TimeLineGetOfsSecondsFromPos(int x)
		{
			if (x < 0)
			{
				return 0.0;
			}
			double pixelsPerSecond = m_chunksPerSecond * m_pixelsPerChunk;
			// E.g. x = 300 at 20 chunks per second and 1 px per chunk is 15 s.
			return x / pixelsPerSecond;
		}
		#endregion
		#region zooming display
		/// <summary>
		/// Rows per frequency bin; MouseMove uses it to map Y to a bin.
		/// </summary>
		private int m_pixelsPerBinBar = 1;
		private int m_pixelsPerChunk = 1;

		public VisualSpectrumView()
		{
			// Setup order: designer components first, then the tag pens and cursor, the time-scale
			// key, FFT event forwarding and the strip brushes. SetMaxThreads changes the limit of
			// the process-wide thread pool, not just this control's jobs.
			InitializeComponent();
			this.DoubleBuffered = true;
			InitTagDrawing();
			InitTimeScale();
			InitFftProc();
			InitFftImage();
			InitPeriodSecion();
			InitMouseTracker();
			System.Threading.ThreadPool.SetMaxThreads(12, 10);
			this.KeyDown += new KeyEventHandler(VisualSpectrumView_KeyDown);
			this.KeyUp += new KeyEventHandler(VisualSpectrumView_KeyUp);
			this.KeyPress += new KeyPressEventHandler(VisualSpectrumView_KeyPress);
		}

		void VisualSpectrumView_KeyPress(object sender, KeyPressEventArgs e)
		{
			// T toggles tag marking; S is handled by the separate time-scale KeyPress handler.
			if (e.KeyChar == 't' || e.KeyChar == 'T')
			{
				TagProcessTagMarkingKeyPress();
			}
		}

		/*for period section*/
		void VisualSpectrumView_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.ControlKey)
			{
				m_ctrlDown = false;
			}
			else if (e.KeyCode == Keys.ShiftKey)
			{
				m_shiftDown = false;
			}
		}

		bool m_ctrlDown = false;
		bool m_shiftDown = false;
		void VisualSpectrumView_KeyDown(object sender, KeyEventArgs e)
		{
			// Ctrl and Shift states are tracked for Ctrl+left press marking. KeyData carries the
			// modifiers, so Ctrl+M and Ctrl+Shift+M are distinct: the first marks a period at the
			// last mouse position when it is outside every shadow, and the second deletes the
			// section under it.
			if (e.KeyCode == Keys.ControlKey)
			{
				m_ctrlDown = true;
			}
			else if (e.KeyCode == Keys.ShiftKey)
			{
				m_shiftDown = true;
			}
			if (e.KeyData == (Keys.M | Keys.Control))
			{
				if (PeriodSectionCanMarkFromPos(m_mouseX, out m_periodStartMarkChunkId))
				{
					PeriodSectionMarkFromCurrentPos();
				}
				else
				{
					MessageBox.Show("Can't mark period section from current position.\r\nPlease move mouse in free-marking area and try again.", "Operation not valid", MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
			else if (e.KeyData == (Keys.M | Keys.Shift | Keys.Control))
			{
				if (!PeriodSectionDeleteCurrentPos(m_mouseX))
				{
					MessageBox.Show("Not in any period section, can't delete.", "Operation not valid", MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
		}

		/// <summary>
		/// Set by the WaveFile setter; while it is false, painting shows only grey and the mouse
		/// handlers return early.
		/// </summary>
		private bool m_waveFileIsValid = false;

		public bool Inited
		{
			get
			{
				return m_fft.Inited;
			}
		}

		public int PixelsPerChunk
		{
			get
			{
				return m_pixelsPerChunk;
			}
			set
			{
				// Values below 1 are ignored, which keeps the divisor of the pixel-to-chunk
				// conversions non-zero; the width follows the new zoom and the scale interval is
				// recomputed.
				if (value >= 1)
				{
					m_pixelsPerChunk = value;
					this.Width = m_totalChunks * m_pixelsPerChunk;
					TimeLineAdjustScale();
					Invalidate();
				}
			}
		}

		public string WaveFile
		{
			get
			{
				return m_fft.WaveFile;
			}
			set
			{
				// null is ignored. The start time is parsed from the file name after the FFT
				// accepts the file; any failure marks the file invalid and is rethrown, and a
				// repaint is requested either way.
				if (value != null)
				{
					try
					{
						m_fft.WaveFile = value;
						TimeLineExtractStartTimeFromFileName(m_fft.WaveFile);
						m_waveFileIsValid = true;
					}
					catch (Exception ex)
					{
						m_waveFileIsValid = false;
						throw ex;
					}
					finally
					{
						this.Invalidate();
					}
				}
			}
		}
		#endregion
		#region events
		public delegate void MouseMoveEventHandler(object sender, int currentChunkId, int currentBinId);
		public event MouseMoveEventHandler MouseMoveEvent;
		public delegate void MouseClickEventHandler(object sender, int currentChunkId);
		public event MouseClickEventHandler MouseClickEvent;
		public delegate void MouseDoubleClickEventHandler(object sender, int currentChunkId);
		public event MouseDoubleClickEventHandler MouseDoubleClickEvent;
		public delegate void TagPlayEventHandler(object sender, double Start, double Duration);
		private int m_startChunkId;
		private double m_posMarkTimeSecond;
		private bool m_waveLibMode;

		public int StartChunkId
		{
			get
			{
				return m_startChunkId;
			}
			set
			{
				int old = m_startChunkId;
				// Clamped to 0 .. TotalChunks; a repaint is requested only when the value changed.
				if (value < 0)
				{
					m_startChunkId = 0;
				}
				else if (value > m_totalChunks)
				{
					m_startChunkId = m_totalChunks;
				}
				else
				{
					m_startChunkId = value;
				}
				if (m_startChunkId != old)
				{
					Invalidate();
				}
			}
		}

		public int TotalChunks
		{
			get
			{
				return m_totalChunks;
			}
		}

		public double ChunksPerSecond
		{
			get
			{
				return m_chunksPerSecond;
			}
		}

		public byte[] GetChunk(int chunk_id)
		{
			// No range check is made; chunk_id must be a valid index into the FFT data.
			return m_fft.DataArray[chunk_id];
		}

        public TimeSpan ChunkIdToTime(int chunk_id)
        {
            double timeInSecond = 0;
            // Returns zero before the FFT is initialised.
            if (m_fft.Inited)
            {
                timeInSecond = chunk_id / m_chunksPerSecond;
            }
            return TimeSpan.FromSeconds(timeInSecond);
        }

		/// <summary>
		/// Dirty status for major data items like wave file.
		/// </summary>
		private bool m_data_changed = true; 
		public bool DataChanged
		{
			// Setting it forces DrawBackgroundImage to rebuild its cached bitmap; OnPaint resets
			// the flag after drawing.
			set
			{
				m_data_changed = value;
				Invalidate();
			}
		}

		private int ViewableChunks()
		{
			return this.Width / m_pixelsPerChunk;
		}

        private void DrawFftImage(PaintEventArgs e)
        {
            if (m_directDrawFft)
            {
                // In direct mode only chunks overlapping the clip rectangle are drawn, with one
                // chunk of padding on each side; e.g. clip X 100 and width 50 at 2 px per chunk
                // gives chunks 49 up to 76 exclusive, clamped to the file. Drawing stops at the
                // first chunk without data.
                int startChunk = e.ClipRectangle.X / m_pixelsPerChunk - 1;
                int endChunk = (e.ClipRectangle.X + e.ClipRectangle.Width) / m_pixelsPerChunk + 1;
                if (startChunk < 0)
                {
                    startChunk = 0;
                }
                if (endChunk > m_totalChunks)
                {
                    endChunk = m_totalChunks;
                }
                int xPos = startChunk * m_pixelsPerChunk;
                for (int chunk_id = startChunk; chunk_id < endChunk; chunk_id++)
                {
                    byte[] chunk = m_fft.DataArray[chunk_id];
                    if (chunk == null)
                    {
                        break;
                    }
                    if (ClipWithin(e, xPos, m_pixelsPerChunk))
                    {
                        // Bin 0 sits on the row just above the bottom margin and higher bins go
                        // upwards; in a 552 px control with 512 bins, bin 0 is at y 531 and bin
                        // 511 at y 20, the top margin.
                        int yPos = this.Height - BOTTOM_MARGIN - 1;
                        SolidBrush[] freqBrushes = m_freqBrushes;
                        for (int freq_index = 0; freq_index < m_fftWindowWidth / 2 && yPos > 0; freq_index++, yPos--)
                        {
                            e.Graphics.FillRectangle(freqBrushes[chunk[freq_index]], xPos, yPos, m_pixelsPerChunk, 1);
                        }
                        // Flips between 0 and 1 every second of x; e.g. at 20 chunks per second
                        // and 1 px per chunk, x 0 to 19 gives 0 and x 20 to 39 gives 1.
                        int over_flag = (int)(xPos / (m_pixelsPerChunk * m_chunksPerSecond)) & 0x1;
                        SolidBrush strip_brush;
                        /* time stripbar */
                        if (m_periodDefined)
                        {
                            // Colour precedence is period, then shadow, then plain; m_periodTbl
                            // must hold one entry per chunk.
                            if ((m_periodTbl[chunk_id] & BIT_PERIOD) != 0)
                            {
                                strip_brush = m_timeStripBarBrushInPeriod[over_flag];
                            }
                            else if ((m_periodTbl[chunk_id] & BIT_SHADOW) != 0)
                            {
                                strip_brush = m_timeStripBarBrushInShadow[over_flag];
                            }
                            else
                            {
                                strip_brush = m_timeStripBarBrush[over_flag];
                            }
                        }
                        else
                        {
                            strip_brush = m_timeStripBarBrush[over_flag];
                        }
                        e.Graphics.FillRectangle(strip_brush, xPos, 0, m_pixelsPerChunk, TOP_MARGIN);
                        e.Graphics.FillRectangle(strip_brush, xPos, this.Height - BOTTOM_MARGIN, m_pixelsPerChunk, BOTTOM_MARGIN);
                    }
                    xPos += m_pixelsPerChunk;
                }
            }
            else
            {
                // Non-direct mode builds a background image once and hands it to the control.
                if (m_backgroundFftImage == null)
                {
                    m_backgroundFftImage = ConvertFftImage();
                    this.BackgroundImage = m_backgroundFftImage;
                }

            }
        }

        private void DrawBackgroundImage(PaintEventArgs e)
        {
            // Renders the whole file into m_bitmap once, again whenever the data changed, and then
            // copies only the clip rectangle to the screen.
            if (m_bitmap == null || m_data_changed == true)
            {
                if (m_bitmap != null)
                {
                    m_bitmap.Dispose();
                }
                m_bitmap = new Bitmap(this.Width, this.Height);
                Graphics bg = Graphics.FromImage(m_bitmap);
                int xPos = 0;
                for (int chunk_id = 0; chunk_id < m_totalChunks; chunk_id++)
                {
                    byte[] chunk = m_fft.DataArray[chunk_id];
                    if (chunk == null)
                    {
                        break;
                    }
                    int yPos = this.Height - BOTTOM_MARGIN - 1;
                    for (int freq_index = 0; freq_index < m_fftWindowWidth / 2 && yPos > 0; freq_index++, yPos--)
                    {
                        bg.FillRectangle(m_freqBrushes[chunk[freq_index]], xPos, yPos, m_pixelsPerChunk, 1);
                    }
                    int over_flag = (int)(xPos / (m_pixelsPerChunk * m_chunksPerSecond)) & 0x1;
                    SolidBrush strip_brush;
                    if (m_periodDefined)
                    {
                        if ((m_periodTbl[chunk_id] & BIT_PERIOD) != 0)
                        {
                            strip_brush = m_timeStripBarBrushInPeriod[over_flag];
                        }
                        else if ((m_periodTbl[chunk_id] & BIT_SHADOW) != 0)
                        {
                            strip_brush = m_timeStripBarBrushInShadow[over_flag];
                        }
                        else
                        {
                            strip_brush = m_timeStripBarBrush[over_flag];
                        }
                    }
                    else
                    {
                        strip_brush = m_timeStripBarBrush[over_flag];
                    }
                    bg.FillRectangle(strip_brush, xPos, 0, m_pixelsPerChunk, TOP_MARGIN);
                    bg.FillRectangle(strip_brush, xPos, this.Height - BOTTOM_MARGIN, m_pixelsPerChunk, BOTTOM_MARGIN);
                    xPos += m_pixelsPerChunk;
                }
            }
            if (m_bitmap != null)
            {
                e.Graphics.DrawImage(m_bitmap, e.ClipRectangle.X, e.ClipRectangle.Y, e.ClipRectangle, GraphicsUnit.Pixel);
            }
        }
        #region pos mark
		private Pen m_posMarkPen = new Pen(Color.FromArgb(128, Color.Red));
		private void DrawPosMark(PaintEventArgs e)
		{
			// Marker time is counted from the file start, shifted by the first visible chunk.
			double visualStartSecond = m_startChunkId / m_chunksPerSecond;
			double pixelsPerSecond = m_chunksPerSecond * m_pixelsPerChunk;
			int markX = (int)((m_posMarkTimeSecond - visualStartSecond) * pixelsPerSecond);
			if (ClipWithin(e, markX, 2))
			{
				e.Graphics.DrawLine(m_posMarkPen, markX, 0, markX, this.Height - 1);
			}
		}

		public double PosMarkSecond
		{
			get
			{
				return m_posMarkTimeSecond;
			}
			set
			{
				// Invalidates a strip one chunk wide at the old and at the new x so the old line
				// is erased, then reports the chunk at the new time (seconds times chunks per
				// second) to CurrentPosChangedEvent when it has listeners.
				double visualStartSecond = m_startChunkId / m_chunksPerSecond;
				double pixelsPerSecond = m_chunksPerSecond * m_pixelsPerChunk;
				//old pos
				double oldSecond = m_posMarkTimeSecond;
				m_posMarkTimeSecond = value;
				int oldX = (int)((oldSecond - visualStartSecond) * pixelsPerSecond);
				this.Invalidate(new Rectangle(oldX, 0, m_pixelsPerChunk, this.Height));
				//new pos
				oldX = (int)((m_posMarkTimeSecond - visualStartSecond) * pixelsPerSecond);
				this.Invalidate(new Rectangle(oldX, 0, m_pixelsPerChunk, this.Height));
				int currentChunkId = (int)(m_posMarkTimeSecond * pixelsPerSecond / m_pixelsPerChunk);
				if (CurrentPosChangedEvent != null)
				{
					CurrentPosChangedEvent(this, currentChunkId);
				}
			}
		}

		public delegate void CurrentPosChangedEventHandler(object sender, int currentChunkId);
		public event CurrentPosChangedEventHandler CurrentPosChangedEvent;
        #endregion
		bool ClipWithin(PaintEventArgs e, int startX, int width)
		{
			// Tests whether [startX, startX + width] overlaps the clip area, counting touching
			// edges; e.g. a clip of 100..150 and startX 150 overlap.
			int redStartX = e.ClipRectangle.X;
			int redWidth = e.ClipRectangle.Width;
			return (redStartX + redWidth >= startX) && (!(redStartX > startX + width));
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// Layers are drawn back to front: spectrum, time scale (except in wave-library mode),
			// position mark, mouse line, marking rectangle, tags and wave-library info. Without an
			// initialised, processed and valid file the control is just grey.
			if (m_fft.Inited && m_fft.Processed && m_waveFileIsValid)
			{
                DrawFftImage(e);
                if (!m_waveLibMode)
                {
                    TimeLineDrawScale(e);
                }
				DrawPosMark(e);
				DrawMouseTracker(e);
				TagDrawTagMarking(e);
				TagDrawTags(e);
                if (m_waveLibMode)
                {
                    DrawWaveLibTagInfo(e);
                }
				m_data_changed = false;
			}
			else
			{
				e.Graphics.Clear(Color.Gray);
			}
			base.OnPaint(e);
		}

		void VisualSpectrumView_Load(object sender, EventArgs e)
		{
			// Mouse handlers are attached on Load, so mouse input has no effect until the control
			// has loaded.
			this.MouseEnter += new EventHandler(VisualSpectrumView_MouseEnter);
			this.MouseLeave += new EventHandler(VisualSpectrumView_MouseLeave);
			this.MouseHover += new EventHandler(VisualSpectrumView_MouseHover);
			this.MouseMove += new MouseEventHandler(VisualSpectrumView_MouseMove);
			this.MouseDown += new MouseEventHandler(VisualSpectrumView_MouseDown);
			this.MouseUp += new MouseEventHandler(VisualSpectrumView_MouseUp);
			this.MouseClick += new MouseEventHandler(VisualSpectrumView_MouseClick);
			this.MouseDoubleClick += new MouseEventHandler(VisualSpectrumView_MouseDoubleClick);
		}

		/// <summary>
		/// Last pointer position accepted by MouseMove; keyboard shortcuts and menu actions use it
		/// instead of event coordinates.
		/// </summary>
		int m_mouseX;
		int m_mouseY;
		bool m_mouseIsIn = false;
		BirdTag m_tagOnTheMove;
		bool m_tagIsMoving = false;
		bool m_tagIsResizing = false;
		/// <summary>
		/// Tag picked by the last right-click or by hover selection; Edit Tag and the mark-delete
		/// menu items act on it.
		/// </summary>
		BirdTag m_tagSelected = null;
		Point m_tagDragMouseStart;
		Point m_tagDragStart;
		Point m_tagShape;
		int m_mouseLastX;
		int m_mouseLastY;
		Point m_mouseClickPosition;

		void VisualSpectrumView_MouseClick(object sender, MouseEventArgs e)
		{
			if (!m_fft.Inited)
			{
				return;
			}
			if (sender != this)
			{
				return;
			}
			if (!m_waveFileIsValid)
			{
				return;
			}
			// Clicks are ignored while marking or resizing, so the release that ends a drag does
			// not also act as a click.
			if (m_tagMarking || m_tagIsResizing)
			{
				return;
			}
			m_tagSelected = null;
			m_mouseClickPosition.X = e.X;
			m_mouseClickPosition.Y = e.Y;
			// A left click on empty space clears the selection and reports the chunk; on a tag's
			// play icon it toggles playback, sending duration -1 to stop.
			if (e.Button == MouseButtons.Left)
			{
				BirdTag hot = TagGetAt(e.X, e.Y);
				if (hot == null)
				{
					TagUnSelectAllTags();
					MouseClickEvent(sender, e.X / m_pixelsPerChunk);
				}
				else
				{
					Rectangle pr = hot.GetPlayRect();
					if (e.X >= pr.X && e.Y >= pr.Y && e.X <= pr.X + pr.Width && e.Y <= pr.Y + pr.Height)
					{
						if (hot.IsPlaying)
						{
							TagStopPlayAllTags();
							this.TagPlayEvent(this, hot.TimeSecond, -1);
						}
						else
						{
							TagStopPlayAllTags();
							hot.IsPlaying = true;
							this.TagPlayEvent(this, hot.TimeSecond, hot.Duration);
						}
						this.Invalidate(hot.GetOutRect());
					}
				}
			}
			else if (e.Button == MouseButtons.Right)
			{
                // A right click fills the context menu state from the last mouse position; the
                // period items depend on the table matching the chunk count, which also keeps the
                // chunk index in range.
                if (!TagLocked)
                {
                    BirdTag hot = TagGetAt(this.m_mouseX, this.m_mouseY);
                    bool tagFound = hot != null;
                    MouseClickEvent(sender, -1);
                    m_tagSelected = hot;
                    toolStripMenuItemDelete.Enabled = tagFound && hot.Selected;
                    toolStripMenuItemEditTag.Enabled = tagFound && hot.Selected;
                    toolStripMenuItemCreateTag.Enabled = !tagFound;
                    int hotChunkId = m_mouseX / m_pixelsPerChunk;
                    if (m_periodTbl != null && m_periodTbl.Length == m_totalChunks)
                    {
                        delete5MinPeriodToolStripMenuItem.Enabled = ((m_periodTbl[hotChunkId] & BIT_PERIOD) != 0);
                        mark5MinPeriodToolStripMenuItem.Enabled = PeriodSectionCanMarkFromPos(m_mouseX, out m_periodStartMarkChunkId);
                    }
                    else
                    {
                        delete5MinPeriodToolStripMenuItem.Enabled = false;
                        mark5MinPeriodToolStripMenuItem.Enabled = false;
                    }
                    // In wave-library mode only a click on a tag opens the mark-delete menu;
                    // elsewhere no menu opens.
                    if (WaveLibMode)
                    {
                        if (tagFound)
                        {
                            this.markDeleteToolStripMenuItem.Enabled = !hot.Marked;
                            this.cancelMarkToolStripMenuItem.Enabled = hot.Marked;
                            this.contextMenuStripWaveLibModePopup.Show(this, e.X, e.Y);
                            return;
                        }
                    }
                    else
                    {
                        this.contextMenuStripPopup.Show(this, e.X, e.Y);
                    }
            
                }
			}
		}

		void VisualSpectrumView_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			if (!m_fft.Inited)
			{
				return;
			}
			if (!m_waveFileIsValid)
			{
				return;
			}
			// A double-click on empty space stops playback and reports the chunk; double-clicks on
			// tags are ignored.
			if ((e.Button == MouseButtons.Left))
			{
				if (TagGetAt(e.X, e.Y) == null)
				{
					TagStopPlayAllTags();
					this.MouseDoubleClickEvent(sender, e.X / m_pixelsPerChunk);
				}
			}
		}

		void VisualSpectrumView_MouseEnter(object sender, EventArgs e)
		{
			m_mouseIsIn = true;
			Invalidate();
		}

		void VisualSpectrumView_MouseLeave(object sender, EventArgs e)
		{
			m_mouseIsIn = false;
			Invalidate();
		}

		void VisualSpectrumView_MouseHover(object sender, EventArgs e)
		{
		}

		void VisualSpectrumView_MouseMove(object sender, MouseEventArgs e)
		{
			if (!m_fft.Inited)
			{
				return;
			}
			if (!m_waveFileIsValid)
			{
				return;
			}
			if (e.Y < 0 && e.Y > -32767)
			{
				return;
			}
			// Moves outside the spectrum band and its margins are ignored, so m_mouseX and
			// m_mouseY only hold positions over the band; with 512 bins and 1 px rows, Y must be
			// within 20 .. 551.
			if (e.Y < TOP_MARGIN || e.Y >= TOP_MARGIN + m_pixelsPerBinBar * (m_fftWindowWidth / 2) + BOTTOM_MARGIN)
			{
				return;
			}
			if (e.X < 0 && e.X > -32767)
			{
				return;
			}
			m_mouseX = e.X;
			m_mouseY = e.Y;
			if (m_fft.Inited)
			{
				BirdTag hot = null;
				// Chunk and bin under the pointer, with the bin counted down from the top row;
				// e.g. Y 120 gives 512 − 100 = 412. The event fires only for chunks inside the
				// file.
				int currentChunkId = Math.Abs(m_mouseX) / m_pixelsPerChunk;
				int currentBinId = (m_fftWindowWidth / 2) - ((m_mouseY - TOP_MARGIN) / m_pixelsPerBinBar);
				if (currentChunkId < m_totalChunks)
				{
					this.MouseMoveEvent(this, currentChunkId, currentBinId);
				}
				// Repaints the strips of the old and the new tracking line.
				Invalidate(new Rectangle(m_mouseLastX, 0, m_pixelsPerChunk, this.Height));
				Invalidate(new Rectangle(m_mouseX, 0, m_pixelsPerChunk, this.Height));
				// Unlocked, the active drag operation is updated, or hovering selects the tag
				// under the pointer; locked, hovering only sets the Active flag.
				if (!TagLocked)
				{
					if (m_tagMarking)
					{
						TagUpdateMarkingTag(e);
					}
					else if (m_tagIsMoving)
					{
						TagUpdateMovingTag(e);
					}
					else if (m_tagIsResizing)
					{
						TagUpdateResizingTag(e);
					}
					else
					{
						hot = TagGetAt(m_mouseX, m_mouseY);
						if (hot == null)
						{
							TagUnSelectAllTags();
						}
						else
						{
							if (!hot.Selected)
							{
								m_tagSelected = hot;
								TagChangeSelect(hot, true);
							}
						}
					}
				}
				else
				{
					hot = TagGetAt(m_mouseX, m_mouseY);
					if (hot == null)
					{
						TagUnActiveAllTags();
					}
					else
					{
						TagChangeActive(hot, true);
					}
				}
			}
		}

		void VisualSpectrumView_MouseDown(object sender, MouseEventArgs e)
		{
			// Only unlocked views outside wave-library mode react. A right press cancels marking;
			// a left press with Ctrl enters it and then starts the rectangle at the press point.
			// Otherwise a press on an already selected tag starts a resize when it is on the drag
			// handle, or a move, recording the press point, tag origin and size that the drag
			// updates use.
			if (!m_fft.Inited)
			{
				return;
			}
			if (!m_waveFileIsValid)
			{
				return;
			}
			if (TagLocked)
			{
				return;
			}
			if (WaveLibMode)
			{
				return;
			}
			if (e.Button == MouseButtons.Right)
			{
				if (m_tagMarking)
				{
					TagLeaveMarkingMode();
				}
			}
			else if (e.Button == MouseButtons.Left)
			{
				if (m_ctrlDown)
				{
					TagEnterMarkingMode();
				}
				if (m_tagMarking)
				{
					m_tagMarkStartPoint.X = e.X;
					m_tagMarkStartPoint.Y = e.Y;
					m_tagMarkEndPoint.X = e.X;
					m_tagMarkEndPoint.Y = e.Y;
				}
				else
				{
					BirdTag hot = TagGetAt(e.X, e.Y);
					if (hot != null)
					{
						if (hot.Selected)
						{
							Rectangle hotRect = hot.GetVRect();
							m_tagOnTheMove = hot;
							m_tagDragMouseStart.X = e.X;
							m_tagDragMouseStart.Y = e.Y;
							m_tagDragStart.X = hot.X0;
							m_tagDragStart.Y = hot.Y0;
							m_tagShape.X = hotRect.Width;
							m_tagShape.Y = hotRect.Height;
							if (TagGetResizHolderRect(m_tagOnTheMove).Contains(e.X, e.Y))
							{
								m_tagIsResizing = true;
							}
							else
							{
								m_tagIsMoving = true;
							}
						}
					}
				}
			}
		}

		Rectangle UtilMakeRectFromPoints(Point p1, Point p2)
		{
			// Normalises two corners into a rectangle; e.g. (50, 80) and (20, 100) give X 20, Y
			// 80, width 30, height 20.
			Rectangle r = new Rectangle();
			r.X = Math.Min(p1.X, p2.X);
			r.Y = Math.Min(p1.Y, p2.Y);
			r.Width = Math.Abs(p1.X-p2.X);
			r.Height = Math.Abs(p1.Y-p2.Y);
			return r;
		}

		void VisualSpectrumView_MouseUp(object sender, MouseEventArgs e)
		{
			if (!m_fft.Inited)
			{
				return;
			}
			if (!m_waveFileIsValid)
			{
				return;
			}
			TagProcessMouseUpEvent(e);
		}

		#endregion


		#region popup menu items
		public float FreqHzPerBin()
		{
			// Hz per bin is the sample rate over the window, e.g. 22050 / 1024 ≈ 21.5; 0 before
			// the FFT is initialised.
			if (m_fft.Inited)
			{
				return (float)m_fft.SampleRate / m_fft.Window;
			}
			return 0;
		}

		public int SampleRate
		{
			get
			{
				return m_fft.SampleRate;
			}
		}

		void toolStripMenuItemDelete_Click(object sender, EventArgs e)
		{
			// Uses the last mouse position from MouseMove rather than where the menu item was
			// clicked.
			BirdTag hot = TagGetAt(m_mouseX, m_mouseY);
			if (hot != null)
			{
				TagRemove(hot);
			}
		}

		void toolStripMenuItemCreateTag_Click(object sender, EventArgs e)
		{
			if (!m_fft.Inited)
			{
				return;
			}
            if (!m_waveFileIsValid)
            {
                return;
            }
            TagEnterMarkingMode();
		}

		void toolStripMenuItemEditTag_Click(object sender, EventArgs e)
		{
			if (!m_fft.Inited)
			{
				return;
			}
			if (!m_waveFileIsValid)
			{
				return;
			}
			// Opens the tag dialog for the tag remembered at right-click; the changed state is set
			// only when the chosen code differs, but label and shape are refreshed either way.
			if (m_tagSelected != null && m_tagSelected.Selected == true)
			{
				FormSetTag f = new FormSetTag();
				f.IsNewTag = false;
				f.BirdCode = m_tagSelected.Code;
				f.Species = this.Species;
				if (f.ShowDialog() == DialogResult.OK)
				{
					if (f.Text.Length > 0)
					{
						BirdInfo bi = Species.FindBird(f.BirdCode);
						if (bi != null)
						{
							bool dirty = m_tagSelected.Code != bi.Code;
							m_tagSelected.Code = bi.Code;
							m_tagSelected.Text = bi.Name;
							m_tagSelected.SetRate(PixelsPerChunk * ChunksPerSecond);
							using (Graphics g = this.CreateGraphics())
							{
								m_tagSelected.UpdateShape(g);
							}
							Rectangle inv = m_tagSelected.GetOutRect();
							this.Invalidate(inv);
							if (dirty)
							{
								this.TagChanged = true;
							}
						}
					}
				}
			}
		}

		private void contextMenuStripAddTag_Opening(object sender, CancelEventArgs e)
		{

		}

		void PopupAddTagMenu(int x, int y)
		{
			if (!m_fft.Inited)
			{
				return;
			}
            if (!m_waveFileIsValid)
            {
                return;
            }
            // Builds a menu of the first nine species with &1..&9 shortcuts, followed by More
            // Birds and Cancel.
            contextMenuStripAddTag.Items.Clear();
			int index = 1;
			foreach (BirdInfo bi in Species.Birds)
			{
				ToolStripMenuItem m = new ToolStripMenuItem("&" + index + " - " + bi.Name);
				m.Tag = bi.Code;
				m.Click += new EventHandler(TopBirdsMenuItem_Click);
				this.contextMenuStripAddTag.Items.Add(m);
				index++;
				if (index > 9)
				{
					break;
				}
			}
			this.contextMenuStripAddTag.Items.Add(new ToolStripSeparator());
			ToolStripMenuItem m1 = new ToolStripMenuItem("&More Birds ...");
			m1.Click += new EventHandler(MoreBirdsMenuItem_Click);
			this.contextMenuStripAddTag.Items.Add(m1);
			ToolStripMenuItem m2 = new ToolStripMenuItem("&Cancel");
			m2.Click += new EventHandler(LeaveTagMarkingModeMenuItem_Click);
			this.contextMenuStripAddTag.Items.Add(m2);
			contextMenuStripAddTag.Show(this, x, y);
		}

		void LeaveTagMarkingModeMenuItem_Click(object sender, EventArgs e)
		{
			TagLeaveMarkingMode();
		}

		private void contextMenuStripAddTag_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
		{
			contextMenuStripAddTag.Tag = 1;
		}

		private void contextMenuStripAddTag_Closed(object sender, ToolStripDropDownClosedEventArgs e)
		{
			// The menu's Tag works as a flag: ItemClicked sets it to 1, and closing while it holds
			// 0 leaves marking mode.
			if (((int)contextMenuStripAddTag.Tag) == 0)
			{
				TagLeaveMarkingMode();
			}
		}

		void ShowBirdSelectWindow()
		{
			// Marking mode ends after the dialog whether or not a tag was added.
			FormSetTag dlg = new FormSetTag();
			dlg.IsNewTag = true;
			dlg.BirdCode = "";
			dlg.Species = this.Species;
			if (dlg.ShowDialog() == DialogResult.OK)
			{
				if (dlg.BirdCode != null && dlg.BirdCode.Length > 0)
				{
					TagAddTag(dlg.BirdCode, m_tagNewTagRect);
				}
			}
			TagLeaveMarkingMode();
		}

		void MoreBirdsMenuItem_Click(object sender, EventArgs e)
		{
			ShowBirdSelectWindow();
		}

		void TopBirdsMenuItem_Click(object sender, EventArgs e)
		{
			string birdcode = ((ToolStripMenuItem)sender).Tag.ToString();
			BirdInfo bi = Species.FindBird(birdcode);
			if (bi != null)
			{
				TagAddTag(bi.Code, m_tagNewTagRect);
			}
            TagLeaveMarkingMode();
		}

		private void mark5MinPeriodToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Uses m_periodStartMarkChunkId, set when the context menu was opened.
			PeriodSectionMarkFromCurrentPos();
			Invalidate();
		}


		private void delete5MinPeriodToolStripMenuItem_Click(object sender, EventArgs e)
		{
			PeriodSectionDeleteCurrentPos(m_mouseX);
			Invalidate();
		}

		public bool LoadData(string dataFolder, string recordFileName)
		{
			// The tags file is read first, and the period file only when the tags loaded; both
			// names are the record's base name plus an AppParam extension in dataFolder.
			bool ok = true;
			string baseName = Path.GetFileNameWithoutExtension(recordFileName);
			ok = TagDeseializeTagsFromXml(Path.Combine(dataFolder, baseName + AppParam.BIRDTAG_EXT));
			if (ok)
			{
				ok = PeriodSectionDeserializeFromXml(Path.Combine(dataFolder, baseName + AppParam.PERIOD_EXT));
			}
			return ok;
		}

		public bool SaveData(string dataFolder, string recordFileName)
		{
			bool ok = true;
			// Wave-library mode rewrites the record file; otherwise tags, then periods, are
			// written as XML into dataFolder.
			if (WaveLibMode)
			{
				ok = SaveWaveLibSessionData(recordFileName);
			}
			else
			{
				string baseName = Path.GetFileNameWithoutExtension(recordFileName);
				ok = TagSerializeTagsToXml(Path.Combine(dataFolder, baseName + AppParam.BIRDTAG_EXT));
				if (ok)
				{
					ok = PeriodSectionSerializeToXml(Path.Combine(dataFolder, baseName + AppParam.PERIOD_EXT));
				}
			}
			return ok;
		}

		private void markDeleteToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Marking a tag for deletion sets the changed state, so saving asks whether to rebuild
			// the file.
			if (m_tagSelected != null && !m_tagSelected.Marked)
			{
				m_tagSelected.Marked = true;
				this.TagChanged = true;
				this.Invalidate(m_tagSelected.GetOutRect());
			}
		}

		private void cancelMarkToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// The changed state stays set only while some other tag is still marked.
			if (m_tagSelected != null && m_tagSelected.Marked)
			{
				m_tagSelected.Marked = false;
				bool anyMarked = false;
				foreach (BirdTag t in m_tagList)
				{
					if (t.Marked)
					{
						anyMarked = true;
						break;
					}
				}
				this.TagChanged = anyMarked;
				this.Invalidate(m_tagSelected.GetOutRect());
			}
		}
		#endregion
		#region Display Options
		private void InitFftImage()
		{
			// Strip brushes: plain grey, reddish inside periods and bluish inside shadows, each in
			// two shades for alternating seconds.
			m_timeStripBarBrush[0] = new SolidBrush(Color.FromArgb(128, 128, 128, 128));
			m_timeStripBarBrush[1] = new SolidBrush(Color.FromArgb(128, 150, 150, 150));
			m_timeStripBarBrushInPeriod[0] = new SolidBrush(Color.FromArgb(200, 192, 128, 128));
			m_timeStripBarBrushInPeriod[1] = new SolidBrush(Color.FromArgb(200, 225, 150, 150));
			m_timeStripBarBrushInShadow[0] = new SolidBrush(Color.FromArgb(200, 128, 128, 192));
			m_timeStripBarBrushInShadow[1] = new SolidBrush(Color.FromArgb(200, 150, 150, 225));
		}

		private Bitmap ConvertFftImage()
		{
			// Draws the spectrum from StartChunkId into a bitmap of file width and bin height, one
			// column per chunk, until the control width is filled.
			Bitmap bm = new Bitmap(m_totalChunks * m_pixelsPerChunk, m_fftWindowWidth / 2);
			Graphics g = Graphics.FromImage(bm);
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
			int xPos = 0;
			for (int chunk_id = m_startChunkId; chunk_id < m_totalChunks && xPos < this.Width; chunk_id++)
			{
				byte[] chunk = m_fft.DataArray[chunk_id];
				if (chunk == null)
				{
					break;
				}
				int yPos = this.Height - BOTTOM_MARGIN - 1;
				for (int freq_index = 0; freq_index < m_fftWindowWidth/2 && yPos > 0; freq_index++, yPos--)
				{
					g.FillRectangle(m_freqBrushes[chunk[freq_index]], xPos, yPos - 1, m_pixelsPerChunk, 1);
				}
				xPos += m_pixelsPerChunk;
			}
			return bm;
		}

		public byte DispMinDb
		{
			get
			{
				return m_dispMinDb;
			}
		}

		public byte DispMaxDb
		{
			get
			{
				return m_dispMaxDb;
			}
		}

		const int START_FREQ = 0x0;

		public byte MinDb
		{
			get
			{
				return m_fft.m_minDb;
			}
		}
		public byte MaxDb
		{
			get
			{
				return m_fft.m_maxDb;
			}
		}

		public void ChangeDispDbRange(byte minDb, byte maxDb)
		{
			// Only the palette changes here; no repaint is requested.
			m_dispMaxDb = maxDb;
			m_dispMinDb = minDb;
			CreateLinearPlattes(minDb, maxDb);
		}

		/// <summary>
		/// Maps each byte value linearly from minVb..maxVb onto 0..255 and clamps the result; e.g.
		/// 40..120 gives k = 3.1875, so 80 maps to 127, 30 to 0 and 200 to 255. Old brushes are
		/// disposed before new ones replace them, and the colour scheme chooses grey or
		/// blue-to-yellow.
		/// </summary>
		public void CreateLinearPlattes(int minVb, int maxVb)
		{
			byte[] byteIndexColors = new byte[256];
			double k = 255d / (maxVb - minVb);
			for (int vb = 0; vb < 256; vb++)
			{
				double index = k * (vb - minVb);
				byteIndexColors[vb] = index > 255 ? ((byte)255) : index < 0 ? ((byte)0) : (byte)index;
			}
			if (m_freqBrushes != null)
			{
				for (int i = 0; i < m_freqBrushes.Length; i++)
				{
					m_freqBrushes[i].Dispose();
				}
			}
			else
			{
				this.m_freqBrushes = new System.Drawing.SolidBrush[256];
			}
			for (int i = 0; i < m_freqBrushes.Length; i++)
			{
				byte cindex = byteIndexColors[i];
				switch (m_fftColorScheme)
				{
					case FFTColorScheme.eFFTSchemeBlueYellow:
					{
						// Red and green rise with the value while blue falls, so low values are
						// blue and high values yellow.
						m_freqBrushes[i] = new SolidBrush(Color.FromArgb(0xFF, cindex, cindex, (byte)(0xff - cindex)));
						break;
					}
					default:
					{
						m_freqBrushes[i] = new SolidBrush(Color.FromArgb(0xFF, cindex, cindex, cindex));
						break;
					}
				}
			}
		}

        #region 5-Min Period Section Stuffs

        private Collection<PeriodSection> m_colPeriods = new Collection<PeriodSection>();
        private Collection<PeriodSection> m_colPeriodShadows = new Collection<PeriodSection>();
        #endregion

        #endregion

        public FFTColorScheme FFTColor
        {
            get
            {
                return m_fftColorScheme;
            }
            set
            {
                // The palette is rebuilt only when the scheme actually changes.
                if (m_fftColorScheme != value)
                {
                    m_fftColorScheme = value;
                    CreateLinearPlattes(this.m_dispMinDb, this.m_dispMaxDb);
                    Invalidate();
                }
            }
        }
        Bitmap m_backgroundFftImage = null;
        /// <summary>
        /// Chooses between the two paths of DrawFftImage.
        /// </summary>
        private bool m_directDrawFft = true;	/* direct draw fft bins with sonagram colors. when false: use background image */

		#region Component Designer generated code
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.ContextMenuStrip contextMenuStripPopup;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemCreateTag;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelete;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemEditTag;
		private System.Windows.Forms.ImageList imageIconList;
		private System.Windows.Forms.ContextMenuStrip contextMenuStripAddTag;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem mark5MinPeriodToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem delete5MinPeriodToolStripMenuItem;
		private System.Windows.Forms.ContextMenuStrip contextMenuStripWaveLibModePopup;
		private System.Windows.Forms.ToolStripMenuItem markDeleteToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem cancelMarkToolStripMenuItem;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer-built menus: the normal popup with tag and period items, the add-tag menu
		/// filled at run time, and the wave-library popup for marking tags.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(VisualSpectrumView));
			this.contextMenuStripPopup = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.toolStripMenuItemCreateTag = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItemEditTag = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItemDelete = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.mark5MinPeriodToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.delete5MinPeriodToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.imageIconList = new System.Windows.Forms.ImageList(this.components);
			this.contextMenuStripAddTag = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.contextMenuStripWaveLibModePopup = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.cancelMarkToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.markDeleteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.contextMenuStripPopup.SuspendLayout();
			this.contextMenuStripWaveLibModePopup.SuspendLayout();
			this.SuspendLayout();
			// 
			// contextMenuStripPopup
			// 
			this.contextMenuStripPopup.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripMenuItemCreateTag,
			this.toolStripMenuItemEditTag,
			this.toolStripMenuItemDelete,
			this.toolStripSeparator1,
			this.mark5MinPeriodToolStripMenuItem,
			this.delete5MinPeriodToolStripMenuItem});
			this.contextMenuStripPopup.Name = "contextMenuStripPopup";
			this.contextMenuStripPopup.Size = new System.Drawing.Size(178, 120);
			// 
			// toolStripMenuItemCreateTag
			// 
			this.toolStripMenuItemCreateTag.Name = "toolStripMenuItemCreateTag";
			this.toolStripMenuItemCreateTag.Size = new System.Drawing.Size(177, 22);
			this.toolStripMenuItemCreateTag.Text = "Add Tag";
			this.toolStripMenuItemCreateTag.Click += new System.EventHandler(this.toolStripMenuItemCreateTag_Click);
			// 
			// toolStripMenuItemEditTag
			// 
			this.toolStripMenuItemEditTag.Name = "toolStripMenuItemEditTag";
			this.toolStripMenuItemEditTag.Size = new System.Drawing.Size(177, 22);
			this.toolStripMenuItemEditTag.Text = "Edit Tag";
			this.toolStripMenuItemEditTag.Click += new System.EventHandler(this.toolStripMenuItemEditTag_Click);
			// 
			// toolStripMenuItemDelete
			// 
			this.toolStripMenuItemDelete.Name = "toolStripMenuItemDelete";
			this.toolStripMenuItemDelete.Size = new System.Drawing.Size(177, 22);
			this.toolStripMenuItemDelete.Text = "Delete Tag";
			this.toolStripMenuItemDelete.Click += new System.EventHandler(this.toolStripMenuItemDelete_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(174, 6);
			// 
			// mark5MinPeriodToolStripMenuItem
			// 
			this.mark5MinPeriodToolStripMenuItem.Name = "mark5MinPeriodToolStripMenuItem";
			this.mark5MinPeriodToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
			this.mark5MinPeriodToolStripMenuItem.Text = "Mark 5 min period";
			this.mark5MinPeriodToolStripMenuItem.Click += new System.EventHandler(this.mark5MinPeriodToolStripMenuItem_Click);
			// 
			// delete5MinPeriodToolStripMenuItem
			// 
			this.delete5MinPeriodToolStripMenuItem.Name = "delete5MinPeriodToolStripMenuItem";
			this.delete5MinPeriodToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
			this.delete5MinPeriodToolStripMenuItem.Text = "Delete 5 min period";
			this.delete5MinPeriodToolStripMenuItem.Click += new System.EventHandler(this.delete5MinPeriodToolStripMenuItem_Click);
			// 
			// imageIconList
			// 
			this.imageIconList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageIconList.ImageStream")));
			this.imageIconList.TransparentColor = System.Drawing.Color.Transparent;
			this.imageIconList.Images.SetKeyName(0, "media-playback-start-4.png");
			this.imageIconList.Images.SetKeyName(1, "media-playback-stop-6.png");
			// 
			// contextMenuStripAddTag
			// 
			this.contextMenuStripAddTag.Name = "contextMenuStripAddTag";
			this.contextMenuStripAddTag.Size = new System.Drawing.Size(61, 4);
			this.contextMenuStripAddTag.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStripAddTag_Opening);
			// 
			// contextMenuStripWaveLibModePopup
			// 
			this.contextMenuStripWaveLibModePopup.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.markDeleteToolStripMenuItem,
			this.cancelMarkToolStripMenuItem});
			this.contextMenuStripWaveLibModePopup.Name = "contextMenuStripWaveLibModePopup";
			this.contextMenuStripWaveLibModePopup.Size = new System.Drawing.Size(141, 48);
			// 
			// cancelMarkToolStripMenuItem
			// 
			this.cancelMarkToolStripMenuItem.Image = global::VisualSpectrumView.Properties.Resources.flag_green_2;
			this.cancelMarkToolStripMenuItem.Name = "cancelMarkToolStripMenuItem";
			this.cancelMarkToolStripMenuItem.Size = new System.Drawing.Size(140, 22);
			this.cancelMarkToolStripMenuItem.Text = "Cancel Mark";
			this.cancelMarkToolStripMenuItem.Click += new System.EventHandler(this.cancelMarkToolStripMenuItem_Click);
			// 
			// markDeleteToolStripMenuItem
			// 
			this.markDeleteToolStripMenuItem.Image = global::VisualSpectrumView.Properties.Resources.flag_red_2;
			this.markDeleteToolStripMenuItem.Name = "markDeleteToolStripMenuItem";
			this.markDeleteToolStripMenuItem.Size = new System.Drawing.Size(140, 22);
			this.markDeleteToolStripMenuItem.Text = "Mark Delete";
			this.markDeleteToolStripMenuItem.Click += new System.EventHandler(this.markDeleteToolStripMenuItem_Click);
			// 
			// VisualSpectrumView
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoScroll = true;
			this.AutoSize = true;
			this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.Name = "VisualSpectrumView";
			this.Size = new System.Drawing.Size(468, 345);
			this.Load += new System.EventHandler(this.VisualSpectrumView_Load);
			this.contextMenuStripPopup.ResumeLayout(false);
			this.contextMenuStripWaveLibModePopup.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
