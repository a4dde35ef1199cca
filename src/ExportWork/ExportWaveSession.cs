using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace ExportWork
{
    /// <summary>
    /// A wave library's contents: the records its clips were exported from.
    /// </summary>
    public class ExportWaveSession
    {
        public Collection<ExportWaveRecord> Records { get; set; } = new Collection<ExportWaveRecord>();

        public string SerializeToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
