using System.Collections.ObjectModel;

namespace ExportWork
{
    /// <summary>
    /// A recording whose tagged calls were exported to a wave library.
    /// </summary>
    public class ExportWaveRecord
    {
        public string RecordWaveFileName { get; set; }
        public int SampleRate { get; set; }
        public string Operator { get; set; }
        public string Reviewer { get; set; }
        public Collection<ExportWaveBirdTag> Tags { get; set; } = new Collection<ExportWaveBirdTag>();
    }
}
