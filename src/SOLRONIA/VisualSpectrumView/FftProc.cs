/*
 * Turns a mono WAV file into a spectrogram of byte rows. Setting WaveFile reads the format and
 * sample count, and setting Window chooses the FFT size; either one resets the results.
 * ProcessWithThread reads the file chunk by chunk and applies a Hann window, runs a
 * real-to-complex FFTW plan through unmanaged buffers, and converts bin magnitudes to dB bytes,
 * raising progress events as it goes. One plan and its buffers are kept per instance under a lock
 * shared by all instances. FftCache can store and restore the results, keyed by file and window.
 */
using System;
using System.Runtime.InteropServices;
using NAudio.Wave;
using Cache;

namespace VisualSpectrumView
{
	/// <summary>
	/// Spectrogram of a mono WAV file: for each chunk of Window samples, its magnitude spectrum
	/// as Window/2 bytes on a dB scale (255 is full scale, one step per dB), computed with FFTW.
	/// </summary>
	public class FftProc
	{
		/// <summary>
		/// Both events are raised on the processing thread: the init event once with the chunk
		/// count, then one event per finished chunk.
		/// </summary>
		public delegate void AnalyseInitEventHandler(object sender, int totalChunks);
		public delegate void AnalyseEventHandler(object sender, int currentChunkId);
		public event AnalyseInitEventHandler AnalyseInitEvent;
		public event AnalyseEventHandler AnalyseEvent;

		/// <summary>
		/// The lowest and highest byte levels over all bins, set by processing or by a cache load.
		/// </summary>
		public byte m_minDb;
		public byte m_maxDb;

		private string m_waveFile;
		/// <summary>
		/// Counted in sample frames, i.e. the byte length divided by BlockAlign; for 16-bit mono,
		/// 2,000,000 bytes give 1,000,000 samples.
		/// </summary>
		private long m_totalSamples;
		private int m_window;
		/// <summary>
		/// Zero means there is no plan; the plan and both buffers are created together and freed
		/// together.
		/// </summary>
		private IntPtr m_fftwPlan = IntPtr.Zero;
		private IntPtr m_fftwIn;
		private IntPtr m_fftwOut;
		private static readonly object m_fftwPlannerLock = new object();	/* FFTW's planner is not thread safe */

		private const string FFTW_LIB = "libfftw3.so.3";
		/// <summary>
		/// FFTW_ESTIMATE picks a plan by heuristics rather than timing trial runs.
		/// </summary>
		private const uint FFTW_ESTIMATE = 1U << 6;
		[DllImport(FFTW_LIB)] private static extern IntPtr fftw_malloc(IntPtr size);
		[DllImport(FFTW_LIB)] private static extern void fftw_free(IntPtr p);
		[DllImport(FFTW_LIB)] private static extern IntPtr fftw_plan_dft_r2c_1d(int n, IntPtr input, IntPtr output, uint flags);
		[DllImport(FFTW_LIB)] private static extern void fftw_execute(IntPtr plan);
		[DllImport(FFTW_LIB)] private static extern void fftw_destroy_plan(IntPtr plan);

		public bool Inited { get; private set; }
		public bool Processed { get; private set; }
		public WaveFormat WaveFormat { get; private set; }
		public double TotalTimeSeconds { get; private set; }
		public byte[][] DataArray { get; private set; }

		public string WaveFile
		{
			get
			{
				return m_waveFile;
			}
			set
			{
				// If opening throws, no field has been changed yet.
				using (WaveFileReader reader = new WaveFileReader(value))
				{
					WaveFormat = reader.WaveFormat;
					TotalTimeSeconds = reader.TotalTime.TotalSeconds;
					m_totalSamples = reader.Length / reader.WaveFormat.BlockAlign;
				}
				m_waveFile = value;
				Inited = true;
				Window = m_window;		/* drops what was computed for another file */
			}
		}

		/// <summary>
		/// FFT size; setting it drops what was computed.
		/// </summary>
		public int Window
		{
			get
			{
				return m_window;
			}
			set
			{
				// A plan fits only one size, so it is freed only when the size changes.
				if (value != m_window)
				{
					FreeFftw();
				}
				m_window = value;
				Processed = false;
				// Entries stay null until processed; before any file is set, TotalChunks is 0 and
				// the array is empty.
				DataArray = new byte[TotalChunks][];
			}
		}

		public int TotalChunks
		{
			get
			{
				// A partial last chunk is dropped: with 1,000,000 samples and a 1024 window this
				// gives 976 chunks, leaving 576 samples unused.
				return m_window > 0 ? (int)(m_totalSamples / m_window) : 0;
			}
		}

		public int SampleRate
		{
			get
			{
				return WaveFormat == null ? 0 : WaveFormat.SampleRate;
			}
		}

		public void ProcessWithThread()
		{
			// Cleared first, so every early return leaves the results marked unprocessed.
			Processed = false;
			using (WaveFileReader reader = new WaveFileReader(m_waveFile))
			{
				if (reader.WaveFormat.Channels != 1)
				{
					return;
				}
				ISampleProvider samples;
				try
				{
					samples = reader.ToSampleProvider();
				}
				catch (ArgumentException)
				{
					return;		/* a sample format NAudio can't read */
				}
				int totalChunks = TotalChunks;
				AnalyseInitEvent?.Invoke(this, totalChunks);
				lock (m_fftwPlannerLock)
				{
					if (m_fftwPlan == IntPtr.Zero)
					{
						// The input holds n doubles; the output holds n/2+1 complex values of two
						// doubles each.
						m_fftwIn = fftw_malloc((IntPtr)(sizeof(double) * m_window));
						m_fftwOut = fftw_malloc((IntPtr)(2 * sizeof(double) * (m_window / 2 + 1)));
						m_fftwPlan = fftw_plan_dft_r2c_1d(m_window, m_fftwIn, m_fftwOut, FFTW_ESTIMATE);
					}
				}
				float[] buffer = new float[m_window];
				double[] input = new double[m_window];
				double[] output = new double[2 * (m_window / 2 + 1)];
				byte minDb = 255;
				byte maxDb = 0;
				for (int chunkId = 0; chunkId < totalChunks; chunkId++)
				{
					int read = 0;
					// Read may return fewer samples than asked, so it loops until the chunk is
					// full or the stream ends.
					while (read < m_window)
					{
						int n = samples.Read(buffer, read, m_window - read);
						if (n <= 0)
						{
							break;
						}
						read += n;
					}
					for (int i = 0; i < m_window; i++)
					{
						/* Hann window */
						input[i] = (i < read ? buffer[i] : 0) * 0.5 * (1 - Math.Cos(2 * Math.PI * i / m_window));
					}
					Marshal.Copy(input, 0, m_fftwIn, m_window);
					fftw_execute(m_fftwPlan);
					Marshal.Copy(m_fftwOut, output, 0, output.Length);
					byte[] chunk = new byte[m_window / 2];
					// Only n/2 of the n/2+1 output bins are kept, so the Nyquist bin is dropped.
					for (int bin = 0; bin < chunk.Length; bin++)
					{
						// Output is interleaved real and imaginary parts, and the magnitude is
						// scaled by n/2. The 1e-12 keeps Log10 away from zero. Magnitude 1 maps to
						// 255, and 0.01 (−40 dB) maps to 215.
						double magnitude = Math.Sqrt(output[2 * bin] * output[2 * bin] + output[2 * bin + 1] * output[2 * bin + 1]) / (m_window / 2);
						double db = 20 * Math.Log10(magnitude + 1e-12);
						chunk[bin] = (byte)Math.Max(0, Math.Min(255, 255 + db));
						minDb = Math.Min(minDb, chunk[bin]);
						maxDb = Math.Max(maxDb, chunk[bin]);
					}
					DataArray[chunkId] = chunk;
					AnalyseEvent?.Invoke(this, chunkId);
				}
				// Stored only after every chunk is done.
				m_minDb = minDb;
				m_maxDb = maxDb;
				Processed = true;
			}
		}

		/// <summary>
		/// Release the FFTW plan and its buffers.
		/// </summary>
		public void FreeFftw()
		{
			lock (m_fftwPlannerLock)
			{
				if (m_fftwPlan != IntPtr.Zero)
				{
					// The plan is destroyed before its buffers are freed; resetting it to Zero
					// makes repeat calls do nothing.
					fftw_destroy_plan(m_fftwPlan);
					fftw_free(m_fftwIn);
					fftw_free(m_fftwOut);
					m_fftwPlan = IntPtr.Zero;
				}
			}
		}

		public bool IsCacheExist()
		{
			return FftCache.Exists(m_waveFile, m_window);
		}

		public void SaveFFTCache()
		{
			FftCache.Save(m_waveFile, m_window, DataArray, m_minDb, m_maxDb);
		}

		/// <summary>
		/// Take the chunks from the cache, false when it is absent or stale.
		/// </summary>
		public bool LoadCachedFFT()
		{
			// Load writes straight into the fields and zeroes them first, so on a miss the min and
			// max become 0.
			byte[][] data = FftCache.Load(m_waveFile, m_window, TotalChunks, out m_minDb, out m_maxDb);
			if (data == null)
			{
				return false;
			}
			// DataArray is replaced only when the cache matches.
			DataArray = data;
			Processed = true;
			return true;
		}
	}
}
