namespace Cyvaza.Core.Extensions
{
    using System;

    public static class TimeSpanExtensions
    {
        /// <summary>
        /// Returns a markedly different string than System.String.Format("{0:y\\ \\y\\e\\a\\r\\s\\ d\\ \\d\\a\\y\\s}", timeSpan)
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string ToYearsAndDaysString(this TimeSpan source)
        {
            // Only the whole Days component is used; hours and smaller parts are dropped.
            var totalDays = source.Days;

            // A year is taken as exactly 365 days, ignoring leap years; 800 days gives 2 years 70
            // days.
            int years = (int)Math.Truncate((double)totalDays / 365);

            totalDays -= (years * 365);

            string yearString = (years == 1) ? "year" : "years";
            string dayString = (totalDays == 1) ? "day" : "days";

            // Spans under a year, negative ones too, take this branch, for example "-5 days".
            if (years == 0)
            {
                return String.Format("{0} {1}", totalDays, dayString);
            }
            else
            {
                return String.Format("{0} {1} {2} {3}", years, yearString, totalDays, dayString);
            }
        }
    }
}
