namespace Tag
{
    /// <summary>
    /// A 5-minute survey period, or the shadow around it.
    /// </summary>
    public class PeriodSection
    {
        public double StartTimeSecond { get; set; }
        public double DurationSecond { get; set; }
    }
}
