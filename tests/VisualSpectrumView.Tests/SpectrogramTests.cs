/*
 * Checks the spectrogram side of VisualSpectrumView and FftProc: which bin a sine lands in, which
 * WAV formats are refused, and how processed files are cached and pre-processed. Also checks how
 * mouse positions and times map to chunks and bins, and the display range, width, scroll and
 * colour options. Most tests build a Host on a sine WAV inside Ui.Run and read the view's state or
 * a painted bitmap.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.Wave;
using VisualSpectrumView;
using Xunit;

namespace VisualSpectrumViewTests
{
    public class SpectrogramTests
    {
        [Fact]
        public void MonoWavShowsItsSineAtItsBin()
        {
            Ui.Run(() =>
            {
                // 8000 Hz, 40 windows of 1024 samples, so 40 chunks at a window of 1024.
                string wav = Files.WriteWav(Path.Combine(Files.NewFolder(), "sine.wav"), 8000, 1024 * 40, 1000);
                VisualSpectrumView.VisualSpectrumView view = new Host(wav).View;
                Assert.True(view.FftProcessor.Processed);
                Assert.Equal(40, view.TotalChunks);
                Assert.Equal(8000.0 / 1024, view.ChunksPerSecond, 6);
                byte[] chunk = view.GetChunk(20);
                int strongest = Array.IndexOf(chunk, chunk.Max());
                // The expected bin is 1000 Hz over the reported bin width, truncated, so the check
                // holds whatever width FreqHzPerBin gives.
                Assert.Equal((int)(1000 / view.FreqHzPerBin()), strongest);

                // A window of 256 cuts the same 40960 samples into 160 chunks, and the sine's bin
                // is computed again with the new width.
                view.SetWindow(256);
                view.ProcessWithThread();
                Assert.Equal(160, view.TotalChunks);
                chunk = view.GetChunk(20);
                Assert.Equal((int)(1000 / view.FreqHzPerBin()), Array.IndexOf(chunk, chunk.Max()));
            });
        }

        [Fact]
        public void StereoAndUnreadableSampleFormatsAreNotProcessed()
        {
            // No Ui.Run here: only FftProc is used, with no control.
            string folder = Files.NewFolder();
            string muLaw = Path.Combine(folder, "mulaw.wav");
            using (NAudio.Wave.WaveFileWriter writer = new NAudio.Wave.WaveFileWriter(muLaw, WaveFormat.CreateMuLawFormat(8000, 1)))
            {
                // 8192 bytes of one-byte mu-law samples, so the file has audio but in a sample
                // format that is expected to be refused.
                writer.Write(new byte[8192], 0, 8192);
            }
            foreach (string wav in new[] { Files.WriteWav(Path.Combine(folder, "stereo.wav"), 8000, 8192, 1000, 2), muLaw })
            {
                FftProc fft = new FftProc();
                fft.WaveFile = wav;
                fft.Window = 1024;
                fft.ProcessWithThread();
                Assert.False(fft.Processed);
            }
        }

        [Fact]
        public void ProcessedFileIsCachedAndAnotherIsPreProcessed()
        {
            Ui.Run(() =>
            {
                string folder = Files.NewFolder();
                // 20 chunks of 1024 samples.
                string wav = Files.WriteWav(Path.Combine(folder, "a.wav"), 8000, 1024 * 20, 1000);
                Host first = new Host(wav);
                Assert.Equal(20, first.AnalysedChunks);
                // Same unchanged file: the chunks come from the cache, so no AnalyseEvent is
                // raised, yet chunk 5 equals the first host's.
                Host second = new Host(wav);
                Assert.Equal(0, second.AnalysedChunks);
                Assert.Equal(first.View.GetChunk(5), second.View.GetChunk(5));

                // Same size but a new tone and a write time a minute ahead. FftCache's key
                // includes the write time, so the cached file no longer matches and all 20 chunks
                // are analysed again.
                File.SetLastWriteTimeUtc(Files.WriteWav(wav, 8000, 1024 * 20, 2000), DateTime.UtcNow.AddMinutes(1));
                Host changed = new Host(wav);
                Assert.Equal(20, changed.AnalysedChunks);

                string other = Files.WriteWav(Path.Combine(folder, "b.wav"), 8000, 1024 * 200, 1000);
                // StartPreProcess works in the background. IsBusy is polled for up to 30 seconds,
                // and the cache checks run after that either way.
                second.View.StartPreProcess(other);
                Stopwatch waited = Stopwatch.StartNew();
                while (second.View.IsBusy && waited.Elapsed.TotalSeconds < 30)
                {
                    Thread.Sleep(20);
                }
                // A separate FftProc finding and loading b.wav's cache shows that the pre-process
                // wrote it.
                FftProc fft = new FftProc();
                fft.WaveFile = other;
                fft.Window = 1024;
                Assert.True(fft.IsCacheExist());
                Assert.True(fft.LoadCachedFFT());
            });
        }

        [Fact]
        public void MouseAndPositionReadTheDisplay()
        {
            Ui.Run(() =>
            {
                // The name's leading time gives a start of 05:30:00.
                string wav = Files.WriteWav(Path.Combine(Files.NewFolder(), "20260501_053000.wav"), 8000, 1024 * 40, 1000);
                Host host = new Host(wav);
                VisualSpectrumView.VisualSpectrumView view = host.View;
                Assert.Equal(new TimeSpan(5, 30, 0), view.GetRecordStartTimeOfTheDay());
                // The move is expected to report chunk 30 at x 30, and bin 128 at 128 rows above
                // the bottom of a 512-row area below TOP_MARGIN.
                host.Mouse("Move", 30, VisualSpectrumView.VisualSpectrumView.TOP_MARGIN + 512 - 128);
                Assert.Equal(new[] { 30, 128 }, host.Moves.Last());
                Assert.Equal(TimeSpan.FromSeconds(30 / view.ChunksPerSecond), view.ChunkIdToTime(30));
                // A click reports only the chunk, whatever the height.
                host.Mouse("Click", 30, 300);
                Assert.Equal(30, host.Clicks.Last());
                int posChunk = -1;
                view.CurrentPosChangedEvent += (s, chunkId) => posChunk = chunkId;
                // Setting the mark raises CurrentPosChangedEvent with a truncated chunk. At 8000 /
                // 1024 = 7.8125 chunks a second, 2.0 s gives 15.625, so chunk 15.
                view.PosMarkSecond = 2.0;
                Assert.Equal((int)(2.0 * view.ChunksPerSecond), posChunk);
            });
        }

        [Fact]
        public void DisplayOptionsZoomScrollAndColour()
        {
            Ui.Run(() =>
            {
                string wav = Files.WriteWav(Path.Combine(Files.NewFolder(), "sine.wav"), 8000, 1024 * 40, 1000);
                Host host = new Host(wav);
                VisualSpectrumView.VisualSpectrumView view = host.View;
                // Before any display range is set, the display range is the file's own dB range.
                Assert.Equal(view.MinDb, view.DispMinDb);
                Assert.Equal(view.MaxDb, view.DispMaxDb);
                Assert.True(view.MinDb < view.MaxDb);

                // A value of 0 is expected to be ignored, leaving 3, so the width is 3 pixels per
                // chunk.
                view.PixelsPerChunk = 3;
                view.PixelsPerChunk = 0;
                Assert.Equal(3 * view.TotalChunks, view.Width);
                // StartChunkId is expected to be held within 0 to TotalChunks.
                view.StartChunkId = view.TotalChunks + 10;
                Assert.Equal(view.TotalChunks, view.StartChunkId);
                view.StartChunkId = -1;
                Assert.Equal(0, view.StartChunkId);

                view.FFTColor = FFTColorScheme.eFFTSchemeBlueYellow;
                // The row 128 above the plot's bottom edge, where the sine's bin is drawn.
                int sineRow = view.Height - VisualSpectrumView.VisualSpectrumView.BOTTOM_MARGIN - 1 - 128;
                Color sine = host.Paint().GetPixel(30, sineRow);
                // At the file's own range, the sine's loud bin shows the scheme's top colour, pure
                // yellow.
                Assert.Equal(Color.FromArgb(255, 255, 255, 0), sine);
                // Widening the display range to 0-255 dims the sine. In this scheme, blue is 255
                // minus red.
                view.ChangeDispDbRange(0, 255);
                Assert.Equal(0, view.DispMinDb);
                Color dimmer = host.Paint().GetPixel(30, sineRow);
                Assert.True(dimmer.R < sine.R);
                Assert.Equal(255 - dimmer.R, dimmer.B);
                /* bins quieter than the display's minimum are the darkest colour */
                view.ChangeDispDbRange(200, 255);
                // 300 rows above the sine, with the display minimum raised to 200, the bin shows
                // pure blue.
                Assert.Equal(Color.FromArgb(255, 0, 0, 255), host.Paint().GetPixel(30, sineRow - 300));
            });
        }
    }
}
