/*
 * Packs a date and hour into one int, as (years since 2000) × weight + day-of-year × 24 + hour,
 * next to separate minute, second and millisecond fields. The properties unpack it and use
 * TimeConvert for month and day.
 */
namespace JalvaDor.Time
{
    public struct CustomTime
    {
        public const int weight = 1000000;

        public int hours;
        public byte minute;
        public byte second;
        public ushort millisecond;

        public CustomTime(int hours, byte minute = 0, byte second = 0, ushort millisecond = 0)
        {
            this.hours = hours;
            this.minute = minute;
            this.second = second;
            this.millisecond = millisecond;
        }

        /// <summary>
        /// 2000年之后的年份
        /// 需要在2000年之前使用DateTime
        /// </summary>
        public int year { get { return hours / weight + 2000; } }

        public int dayofyear { get { return hours % weight / 24; } }
        public int month { get { return TimeConvert.GetMonth(year, dayofyear); } }
        public int day { get { return TimeConvert.GetDay(year, dayofyear); } }
        /// <summary>
        /// Example: 24001570 gives year 2024, day 65 (1570 / 24) and hour 10 (1570 % 24).
        /// </summary>
        public int hour { get { return (hours % weight) % 24; } }
    }
}
