/*
 * Converts between DateTime, Unix-style timestamps, the packed CustomTime form and formatted
 * strings. Month and day come from a day-of-year by walking per-month lengths chosen by the
 * Gregorian leap rule. Timestamps are measured from one shared 1970 epoch field.
 */
using System;

namespace JalvaDor.Time
{
    /// <summary>
    /// 时间戳转换
    /// </summary>
    public static class TimeConvert
    {

        /// <summary>
        /// Returned as-is by MonthDay, not copied; index 0 is January.
        /// </summary>
        static readonly byte[] _leapMonthDay = new byte[] { 31, 29, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
        static readonly byte[] _noleapMonthDay = new byte[] { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
        /// <summary>
        /// 每月的天数
        /// </summary>
        /// <param name="year"></param>
        /// <returns></returns>
        public static byte[] MonthDay(int year)
        {
            if (IsLeapYear(year)) return _leapMonthDay;
            else return _noleapMonthDay;
        }

        /// <summary>
        /// 获取当前月份
        /// </summary>
        /// <param name="year"></param>
        /// <param name="dayofyear"></param>
        /// <returns></returns>
        public static int GetMonth(int year, int dayofyear)
        {
            byte[] months = MonthDay(year);
            var allday = 0;
            // Adds month lengths until the running total reaches dayofyear. Example: in 2024, day
            // 65 passes 31 and 60, then 91 ≥ 65, so the month is 3.
            for (int i = 0, d = months.Length; i < d; i++)
            {
                allday += months[i];
                if (dayofyear <= allday)
                    return i + 1;
            }
            // Reached only when dayofyear exceeds the year's 365 or 366 days; a value of 0 or less
            // returns month 1 on the first pass.
            throw new ArgumentOutOfRangeException("dayofyear < 1 or dayofyear > 365 or 366");
        }

        /// <summary>
        /// 获取当前月的天数
        /// </summary>
        /// <param name="year"></param>
        /// <param name="dayofyear"></param>
        /// <returns></returns>
        public static int GetDay(int year, int dayofyear)
        {
            int month = GetMonth(year, dayofyear);
            byte[] days = MonthDay(year);
            var allday = 0;
            // Sums the months before the found one and subtracts: day 65 of 2024 gives 65 − (31 +
            // 29) = 5.
            for (int i = 1; i < month; i++)
            {
                allday += days[i - 1];
            }
            return dayofyear - allday;
        }

        /// <summary>
        /// 判断当前年份是否是闰年
        /// </summary>
        /// <param name="year"></param>
        /// <returns></returns>
        public static bool IsLeapYear(int year)
        {
            // Divisible by 4 but not by 100, or divisible by 400: 2024 and 2000 are leap years,
            // 1900 is not.
            return ((year % 4 == 0) && (year % 100 != 0) || (year % 400 == 0));
        }

        //用于获取1970年的偏移量
        static readonly DateTime _startTime = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1, 0, 0, 0, 0));

        /// <summary>
        /// 转换成时间戳
        /// </summary>
        /// <param name="time">时间</param>
        /// <param name="bflag">为true精确到秒，为false精确到毫秒</param>
        /// <returns></returns>
        public static long DateTimeToTimeStamp(DateTime time, bool bflag = true)
        {
            TimeSpan ts = time - _startTime;
            // Convert.ToInt64 rounds to the nearest integer (ties to even) rather than truncating,
            // so 1.6 s gives 2.
            if (bflag)
                return Convert.ToInt64(ts.TotalSeconds);//精确到秒的时间戳
            else
                return Convert.ToInt64(ts.TotalMilliseconds);//精确到毫秒的时间戳
        }

        /// <summary>
        /// 时间戳转换成时间
        /// 可将10位和13位的时间戳转换为时间
        /// </summary>
        /// <param name="timeStamp">时间戳</param>
        /// <returns></returns>
        public static DateTime TimeStampToDateTime(string timeStamp)
        {
            // Pads seconds (10 digits) with seven zeros or milliseconds (13 digits) with four to
            // reach 100-ns ticks. Any other length is parsed as ticks directly, and non-numeric
            // text makes long.Parse throw.
            if (timeStamp.Length == 10)
            {
                timeStamp = timeStamp + "0000000";
            }
            else if (timeStamp.Length == 13)
            {
                timeStamp = timeStamp + "0000";
            }

            long ticks = long.Parse(timeStamp);

            System.Console.WriteLine(ticks);
            TimeSpan toNow = new TimeSpan(ticks);
            return _startTime.Add(toNow);
        }

        /// <summary>
        /// GetMonth throws if the packed day exceeds the year's length, and the DateTime
        /// constructor rejects out-of-range parts.
        /// </summary>
        public static DateTime CustomTimeToDateTime(CustomTime ct)
        {
            var year = ct.year;
            var month = ct.month;
            var day = ct.day;
            var hours = ct.hour;
            return new DateTime(year, month, day, hours, ct.minute, ct.second, ct.millisecond);
        }

        public static CustomTime DateTimeToCustomTime(DateTime time)
        {
            var year = time.Year;
            var dayofyear = time.DayOfYear;
            var hour = time.Hour;
            var min = (byte)time.Minute;
            var second = (byte)time.Second;
            var millisecond = (ushort)time.Millisecond;
            // Keeps only year % 100, so 2024 and 1924 pack alike. Example: 2024-03-05 at hour 10
            // gives 24 × 1000000 + 65 × 24 + 10 = 24001570.
            hour = (year % 100) * CustomTime.weight + dayofyear * 24 + hour;
            return new CustomTime(hour, min, second, millisecond);
        }

        /// <summary>
        /// The separators go unquoted into a custom format pattern, so characters with format
        /// meaning are interpreted; for example, ':' becomes the culture's time separator. The
        /// defaults give yyyy-MM-dd HH:mm:ss.
        /// </summary>
        public static string TimeToString(this DateTime time, TimeStyle style = TimeStyle.yyyyMMddhhmmss, string dateChar = "-", string timeChar = ":", string datetimelink = " ")
        {
            string formatstr = string.Empty;
            string dateformat = string.Empty;
            if (dateChar != string.Empty)
                dateformat += dateChar;
            string timeformat = string.Empty;
            if (timeChar != string.Empty)
                timeformat += timeChar;
            string datetimeformat = string.Empty;
            if (datetimelink != string.Empty)
                datetimeformat += datetimelink;
            switch (style)
            {
                case TimeStyle.yyyyMMddhhmmssffff:
                    // Emits three fractional digits joined by the time separator, as in
                    // 10:00:00:123.
                    formatstr = string.Format("yyyy{0}MM{0}dd{2}HH{1}mm{1}ss{1}fff", dateformat, timeformat, datetimeformat);
                    break;
                case TimeStyle.yyyyMMddhhmmss:
                    formatstr = string.Format("yyyy{0}MM{0}dd{2}HH{1}mm{1}ss", dateformat, timeformat, datetimeformat);
                    break;
                case TimeStyle.yyyyMMdd:
                    formatstr = string.Format("yyyy{0}MM{0}dd", dateformat);
                    break;
                case TimeStyle.MMddhhmmss:
                    // Argument order differs here: {1} is the date-time link and {2} is the time
                    // separator.
                    formatstr = string.Format("MM{0}dd{1}HH{2}mm{2}ss", dateformat, datetimeformat, timeformat);
                    break;
                case TimeStyle.MMddhhmmssfff:
                    formatstr = string.Format("MM{0}dd{1}HH{2}mm{2}ss{2}fff", dateformat, datetimeformat, timeformat);
                    break;
                case TimeStyle.hhmmss:
                    formatstr = string.Format("HH{0}mm{0}ss", timeformat);
                    break;
                case TimeStyle.fff:
                    formatstr = "fff";
                    break;
            }
            // A style with no case leaves formatstr empty, and DateTime.ToString with an empty
            // format falls back to the general G format.
            return time.ToString(formatstr);
        }
    }
}
