namespace Util
{
    public static class AppParam
    {
        /// <summary>
        /// Endings of the work files saved beside a recording's name.
        /// </summary>
        public const string BIRDTAG_EXT = ".birdtag.xml";
        public const string PERIOD_EXT = ".period.xml";
    }
}
