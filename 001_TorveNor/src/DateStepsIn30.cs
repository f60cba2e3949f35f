/*
 * Static helpers that shift a DateTime by days, months, minutes or years, or subtract a TimeSpan.
 * Each one returns the result of the matching DateTime call.
 */
using System;
using TorveNor.Design.Flow;

namespace TorveNor
{
    [AutoRegisterMethodsOnClass(true, "Data", "Dates", RegisterForAgents = true)]
    public class DateStepsIn30
    {

        public static DateTime AddDays(DateTime sourceDate, int days)
        {
            return sourceDate.AddDays(days);
        }

        /// <summary>
        /// DateTime.AddMonths clamps to the last valid day, so January 31 plus one month gives the
        /// last day of February.
        /// </summary>
        public static DateTime AddMonths(DateTime sourceDate, int months)
        {
            return sourceDate.AddMonths(months);
        }

        public static DateTime AddMinutes(DateTime sourceDate, int minutes)
        {
            return sourceDate.AddMinutes(minutes);
        }

        public static DateTime AddYears(DateTime sourceDate, int years)
        {
            return sourceDate.AddYears(years);
        }

        public static DateTime SubtractTimespan(DateTime sourceDate, TimeSpan timespan)
        {
            return sourceDate.Subtract(timespan);
        }
    }
}
