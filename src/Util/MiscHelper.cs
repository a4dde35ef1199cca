using System;
using System.Globalization;
using System.IO;

namespace Util
{
    public static class MiscHelper
    {
        private const string FILE_NAME_TIME_FORMAT = "yyyyMMdd_HHmmss";

        /// <summary>
        /// Read the start time from a recording's name that starts with yyyyMMdd_HHmmss.
        /// </summary>
        /// <returns>false, with zeros, when the name does not start with a time</returns>
        public static bool ExtractStartTimeFromFileName(string fileName, out double secondOfDay, out DateTime start)
        {
            secondOfDay = 0;
            start = DateTime.MinValue;
            string name = Path.GetFileNameWithoutExtension(fileName);
            if (name.Length < FILE_NAME_TIME_FORMAT.Length ||
                !DateTime.TryParseExact(name.Substring(0, FILE_NAME_TIME_FORMAT.Length), FILE_NAME_TIME_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out start))
            {
                return false;
            }
            secondOfDay = start.TimeOfDay.TotalSeconds;
            return true;
        }

        /// <summary>
        /// Seconds as HH:MM:SS.
        /// </summary>
        public static string FormatTimeSecond(double seconds)
        {
            int s = (int)seconds;
            return string.Format("{0:00}:{1:00}:{2:00}", s / 3600, s / 60 % 60, s % 60);
        }
    }
}
