namespace Tag
{
    /// <summary>
    /// A tagged call, as saved to the work file.
    /// </summary>
    public class BirdTagData
    {
        public double TimeSecond { get; set; }
        public double Duration { get; set; }
        public string Code { get; set; }
        public double FreqLow { get; set; }
        public double FreqHigh { get; set; }
        public int TagIdx { get; set; }
    }
}
