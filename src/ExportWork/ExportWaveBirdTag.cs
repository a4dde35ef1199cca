namespace ExportWork
{
    /// <summary>
    /// One clip of a wave library: TotalSamples of audio, then SilenceSamples of silence;
    /// the call starts OffsetSamples into it.
    /// </summary>
    public class ExportWaveBirdTag
    {
        public string Code { get; set; }
        public double FreqLow { get; set; }
        public double FreqHigh { get; set; }
        public int OffsetSamples { get; set; }
        public int DurationSamples { get; set; }
        public int TotalSamples { get; set; }
        public int SilenceSamples { get; set; }
        /// <summary>
        /// Where the call stands in its record, in seconds.
        /// </summary>
        public double OriginTimeSecond { get; set; }
        public int TagIdx { get; set; }
    }
}
