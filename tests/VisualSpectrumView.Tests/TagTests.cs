/*
 * Checks tags. Covers loading and saving tags with the periods, selecting, moving, resizing and
 * playing a tag with the mouse, the species chooser dialog, and tags built from a wave library's
 * session. LoadedHost gives most tests an 80-chunk recording at 8000 Hz, with two tags and one
 * period read from work files beside it.
 */
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BirdDatabase;
using ExportWork;
using Tag;
using Util;
using VisualSpectrumView;
using Xunit;

namespace VisualSpectrumViewTests
{
    public class TagTests
    {
        /* 8000 Hz, 1024 per chunk: a tag's FreqLow/FreqHigh are 2 * 7.8125 per pixel */
        private const string TAGS_XML = @"<?xml version=""1.0""?>
<ArrayOfBirdTag>
  <BirdTag><TimeSecond>2</TimeSecond><Duration>2</Duration><Code>BLBI</Code><FreqLow>4687.5</FreqLow><FreqHigh>1562.5</FreqHigh></BirdTag>
  <BirdTag><TimeSecond>6</TimeSecond><Duration>1</Duration><Code>XXXX</Code><FreqLow>6250</FreqLow><FreqHigh>3125</FreqHigh></BirdTag>
</ArrayOfBirdTag>";

        /// <summary>
        /// The tag and period files share rec.wav's base name, so LoadData(folder, wav) finds them.
        /// The second tag's code, XXXX, is not among Host's species.
        /// </summary>
        private static Host LoadedHost(out string wav)
        {
            string folder = Files.NewFolder();
            wav = Files.WriteWav(Path.Combine(folder, "rec.wav"), 8000, 1024 * 80, 1000);
            File.WriteAllText(Path.Combine(folder, "rec" + AppParam.BIRDTAG_EXT), TAGS_XML);
            File.WriteAllText(Path.Combine(folder, "rec" + AppParam.PERIOD_EXT),
                "<ArrayOfPeriodSection><PeriodSection><StartTimeSecond>1</StartTimeSecond><DurationSecond>300</DurationSecond></PeriodSection></ArrayOfPeriodSection>");
            Host host = new Host(wav);
            Assert.True(host.View.LoadData(folder, wav));
            return host;
        }

        [Fact]
        public void SavedWorkLoadsBackIntoAnotherView()
        {
            Ui.Run(() =>
            {
                string wav;
                Host host = LoadedHost(out wav);
                // A known code shows the bird's name. An unknown code shows C: and the code.
                Assert.Equal(new[] { "Blackbird", "C:XXXX" }, host.View.TagList.Select(t => t.Text));
                string saved = Files.NewFolder();
                // Saving into another folder clears the dirty flag, reported as a TagChangedEvent
                // with false.
                Assert.True(host.View.SaveData(saved, wav));
                Assert.False(host.TagChanges.Last());

                Host again = new Host(wav);
                // A fresh view reloads the saved files. Every tag keeps its code, time, duration
                // and frequencies, FreqLow above FreqHigh included.
                Assert.True(again.View.LoadData(saved, wav));
                string[] expected = host.View.TagList.Select(t => string.Join("|", t.Code, t.TimeSecond, t.Duration, t.FreqLow, t.FreqHigh)).ToArray();
                Assert.Equal(expected, again.View.TagList.Select(t => string.Join("|", t.Code, t.TimeSecond, t.Duration, t.FreqLow, t.FreqHigh)));
                Assert.Equal("BLBI|2|2|4687.5|1562.5", expected[0]);
                Assert.Equal("C:XXXX", again.View.TagList.Last().Text);
                PeriodSection section = again.View.PeriodSections.Single();
                Assert.Equal(1, section.StartTimeSecond);
                Assert.Equal(300, section.DurationSecond);

                // A cut-off XML file makes LoadData return false.
                File.WriteAllText(Path.Combine(saved, "rec" + AppParam.BIRDTAG_EXT), "<ArrayOfBirdTag><BirdTag>");
                Assert.False(again.View.LoadData(saved, wav));
                /* another recording in the same view, with no work saved: nothing of the last one stays */
                string other = Files.WriteWav(Path.Combine(saved, "other.wav"), 8000, 1024 * 80, 1000);
                // Same steps as Host's constructor: set the file and window, process, then
                // LoadData.
                again.View.WaveFile = other;
                again.View.SetWindow(1024);
                again.View.ProcessWithThread();
                again.View.LoadData(saved, other);
                Assert.Empty(again.View.PeriodSections);
                Assert.Empty(again.View.PeriodSectionShadows);
            });
        }

        [Fact]
        public void HoverSelectsDragMovesGripResizesAndIconPlays()
        {
            Ui.Run(() =>
            {
                string wav;
                Host host = LoadedHost(out wav);
                // 8000 / 1024 = 7.8125 chunks a second, times 4 pixels, gives 31.25 pixels a
                // second.
                host.View.PixelsPerChunk = 4;           /* 31.25 pixels a second */
                host.Paint();
                BirdTag tag = host.View.TagList.First();
                Rectangle body = tag.GetTagRect();
                // Hovering inside the tag body selects it.
                host.Mouse("Move", body.X + 40, body.Y + 40);
                Assert.True(tag.Selected);

                // Dragging 31 pixels right moves the start to the body's new left edge, (X + 31) /
                // 31.25 seconds, and marks the tags dirty.
                host.Mouse("Down", body.X + 40, body.Y + 40);
                host.Mouse("Move", body.X + 71, body.Y + 40);
                host.Mouse("Up", body.X + 71, body.Y + 40);
                Assert.Equal((body.X + 31) / 31.25, tag.TimeSecond, 6);
                Assert.True(host.TagChanges.Last());

                host.Paint();
                Rectangle grip = tag.GetDragRect();
                Point start = new Point(grip.X + grip.Width / 2, grip.Y + grip.Height / 2);
                host.Mouse("Move", start.X, start.Y);
                host.Mouse("Down", start.X, start.Y);
                // The grip is dragged 25 pixels right. The 2 s tag is 62 pixels wide at 31.25
                // pixels a second, so the new duration is (62 + 25) / 31.25 = 2.784 s. The
                // 10-pixel vertical move is not expected to change it.
                host.Mouse("Up", start.X + 25, start.Y + 10);
                Assert.Equal((62 + 25) / 31.25, tag.Duration, 6);

                host.Paint();
                Rectangle play = tag.GetPlayRect();
                // The first click on the play icon reports the tag's time and duration, and the
                // second reports a duration of -1.
                host.Mouse("Click", play.X + 8, play.Y + 8);
                host.Mouse("Click", play.X + 8, play.Y + 8);
                Assert.Equal(new[] { tag.TimeSecond, tag.Duration }, host.Plays[0]);
                Assert.Equal(new[] { tag.TimeSecond, -1.0 }, host.Plays[1]);

                // Moving away from the tag first, then locking, so the next hover starts from
                // nothing selected.
                host.Mouse("Move", 5, 500);
                host.View.TagLocked = true;
                // With TagLocked set, hovering leaves the tag unselected, but it is expected to be
                // Active.
                host.Mouse("Move", play.X + 20, play.Y + 20);
                Assert.False(tag.Selected);
                Assert.True(tag.Active);
            });
        }

        [Fact]
        public void ChooserFiltersByCodeOrNameAndPreselectsTheBird()
        {
            Ui.Run(() =>
            {
                BirdDb species = new BirdDb();
                species.Birds.Add(new BirdInfo { Code = "CHAF", Name = "Chaffinch" });
                species.Birds.Add(new BirdInfo { Code = "SOTH", Name = "Song Thrush" });
                species.Birds.Add(new BirdInfo { Code = "BLBI", Name = "Blackbird" });
                using (FormSetTag dialog = new FormSetTag { Species = species, IsNewTag = true })
                {
                    dialog.Show();
                    ListBox list = (ListBox)dialog.Controls["listBoxBirds"];
                    // The list shows only entries whose "code - name" text matches the filter:
                    // "so" leaves Song Thrush, and "b" leaves Blackbird.
                    dialog.Controls["txtFilter"].Text = "so";
                    Assert.Equal(new[] { "SOTH - Song Thrush" }, list.Items.Cast<string>());
                    dialog.Controls["txtFilter"].Text = "b";
                    Assert.Equal(new[] { "BLBI - Blackbird" }, list.Items.Cast<string>());
                    list.SelectedIndex = 0;
                    ((Button)dialog.Controls["butOk"]).PerformClick();
                    // OK with a row selected gives that row's code and DialogResult.OK.
                    Assert.Equal("BLBI", dialog.BirdCode);
                    Assert.Equal(DialogResult.OK, dialog.DialogResult);
                }
                // Editing an existing tag preselects the row for its BirdCode.
                using (FormSetTag dialog = new FormSetTag { Species = species, IsNewTag = false, BirdCode = "SOTH" })
                {
                    dialog.Show();
                    Assert.Equal("SOTH - Song Thrush", ((ListBox)dialog.Controls["listBoxBirds"]).SelectedItem);
                }
            });
        }

        [Fact]
        public void WaveLibraryShowsOneTagPerClip()
        {
            Ui.Run(() =>
            {
                // Two records with three clips in all. Each clip takes TotalSamples of audio then
                // SilenceSamples of silence in the library.
                ExportWaveSession session = new ExportWaveSession();
                session.Records.Add(new ExportWaveRecord { RecordWaveFileName = "20260501_053000.wav", SampleRate = 8000 });
                session.Records.Add(new ExportWaveRecord { RecordWaveFileName = "20260502_060000.wav", SampleRate = 8000 });
                session.Records[0].Tags.Add(new ExportWaveBirdTag { Code = "BLBI", OffsetSamples = 800, DurationSamples = 1600, TotalSamples = 8000, SilenceSamples = 4000 });
                session.Records[0].Tags.Add(new ExportWaveBirdTag { Code = "CHAF", OffsetSamples = 400, DurationSamples = 800, TotalSamples = 4000, SilenceSamples = 4000 });
                session.Records[1].Tags.Add(new ExportWaveBirdTag { Code = "BLBI", OffsetSamples = 0, DurationSamples = 2400, TotalSamples = 8000, SilenceSamples = 4000 });
                // 32000 samples at 8000 Hz, exactly the three clips with their silence.
                string wav = Files.WriteWav(Path.Combine(Files.NewFolder(), "library.wav"), 8000, 32000, 1000);
                Host host = new Host(wav);
                host.View.WaveLibMode = true;
                Assert.True(host.View.LoadWaveLibSessionData(session, wav));
                // Clips follow each other in order. Clip 1 starts at 0, with its call at 800 /
                // 8000 = 0.1 s, lasting 0.2 s. Clip 2 starts at 12000 samples (1.5 s), with its
                // call at 1.5 + 0.05 = 1.55 s, lasting 0.1 s. Clip 3 starts at 12000 + 8000 =
                // 20000 samples (2.5 s), with its call at offset 0, lasting 0.3 s.
                Assert.Equal(new[] { "BLBI Blackbird 0.1 0.2", "CHAF Chaffinch 1.55 0.1", "BLBI Blackbird 2.5 0.3" },
                    host.View.TagList.Select(t => string.Join(" ", t.Code, t.Text, t.TimeSecond, t.Duration)));
            });
        }
    }
}
