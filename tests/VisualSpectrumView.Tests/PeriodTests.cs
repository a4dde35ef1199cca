/*
 * Checks that survey periods loaded from a recording's period file get shadows that merge when
 * they touch. Also checks that a recording's start time is read from the first fifteen characters
 * of its file name.
 */
using System;
using System.IO;
using System.Linq;
using Util;
using Xunit;

namespace VisualSpectrumViewTests
{
    public class PeriodTests
    {
        [Fact]
        public void SectionsGetShadowsMergedWhenTheyTouch()
        {
            Ui.Run(() =>
            {
                string folder = Files.NewFolder();
                /* 1024 Hz: one chunk a second, 40 minutes */
                string wav = Files.WriteWav(Path.Combine(folder, "long.wav"), 1024, 1024 * 2400, 100);
                // Three 300-second periods, starting at 600, 1200 and 2000 s, in the XML that
                // LoadData reads from the file named after the recording with PERIOD_EXT.
                string sections = string.Concat(new[] { 600, 1200, 2000 }.Select(start =>
                    "<PeriodSection><StartTimeSecond>" + start + "</StartTimeSecond><DurationSecond>300</DurationSecond></PeriodSection>"));
                File.WriteAllText(Path.Combine(folder, "long" + AppParam.PERIOD_EXT), "<ArrayOfPeriodSection>" + sections + "</ArrayOfPeriodSection>");
                Host host = new Host(wav);
                Assert.True(host.View.LoadData(folder, wav));
                // The shadows work out as follows. 600 - 310 = 290 to 900 + 10 = 910. 1200 - 310 =
                // 890 to 1510, which starts before 910, so the two merge into 290-1510. 2000 - 310
                // = 1690 to 2310, which is stretched to the recording's 2400 s end.
                Assert.Equal(3, host.View.PeriodSections.Count);
                /* 310 s before and 10 s after each; the first two touch; the last runs to the end, less than 300 s away */
                Assert.Equal(new[] { "290-1510", "1690-2400" },
                    host.View.PeriodSectionShadows.Select(s => s.StartTimeSecond + "-" + (s.StartTimeSecond + s.DurationSecond)));
            });
        }
    }

    public class FileNameTests
    {
        [Fact]
        public void StartTimeIsReadFromTheStartOfTheName()
        {
            double secondOfDay;
            DateTime start;
            // Only the first 15 characters are parsed, so text after the time, here "_site4", is
            // allowed.
            Assert.True(MiscHelper.ExtractStartTimeFromFileName("/data/20260501_053000_site4.wav", out secondOfDay, out start));
            Assert.Equal(5 * 3600 + 30 * 60, secondOfDay);
            Assert.Equal(new DateTime(2026, 5, 1, 5, 30, 0), start);
            Assert.Equal("05:30:00", MiscHelper.FormatTimeSecond(secondOfDay));
            // A time later in the name is not found. The out values go back to zero and
            // DateTime.MinValue.
            Assert.False(MiscHelper.ExtractStartTimeFromFileName("/data/site4_20260501.wav", out secondOfDay, out start));
            Assert.Equal(0, secondOfDay);
        }
    }
}
