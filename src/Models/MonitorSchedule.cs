/*
 * Decides whether monitoring may act at a given moment from seven day switches and one daily time
 * window; the defaults cover every day from 00:00:00 to 23:59:59.
 */
using System;

namespace ServiceMonitorPro.Wpf.Models
{
    public class MonitorSchedule
    {
        public MonitorSchedule()
        {
            Monday = true;
            Tuesday = true;
            Wednesday = true;
            Thursday = true;
            Friday = true;
            Saturday = true;
            Sunday = true;
            StartTime = TimeSpan.Zero;
            // With this end, the last second counts only up to its start: 23:59:59.5 lies past
            // EndTime and is inactive.
            EndTime = new TimeSpan(23, 59, 59);
        }

        public bool Monday { get; set; }
        public bool Tuesday { get; set; }
        public bool Wednesday { get; set; }
        public bool Thursday { get; set; }
        public bool Friday { get; set; }
        public bool Saturday { get; set; }
        public bool Sunday { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }

        /// <summary>
        /// True when the day of the given time is switched on and its time of day lies between
        /// StartTime and EndTime, both included.
        /// </summary>
        public bool IsActiveAt(DateTime time)
        {
            bool dayOn;
            switch (time.DayOfWeek)
            {
                case DayOfWeek.Monday: dayOn = Monday; break;
                case DayOfWeek.Tuesday: dayOn = Tuesday; break;
                case DayOfWeek.Wednesday: dayOn = Wednesday; break;
                case DayOfWeek.Thursday: dayOn = Thursday; break;
                case DayOfWeek.Friday: dayOn = Friday; break;
                case DayOfWeek.Saturday: dayOn = Saturday; break;
                // Sunday is the only value left once the six other days are matched.
                default: dayOn = Sunday; break;
            }

            TimeSpan timeOfDay = time.TimeOfDay;
            // The window cannot wrap past midnight: with StartTime 22:00 and EndTime 06:00 no time
            // meets both bounds, so the schedule is never active.
            return dayOn && timeOfDay >= StartTime && timeOfDay <= EndTime;
        }
    }
}
