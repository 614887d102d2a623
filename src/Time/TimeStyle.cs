/*
 * Names of date and time layouts. Each member's name spells out the fields it includes.
 */

namespace JalvaDor.Time
{
    public enum TimeStyle
    {
        yyyyMMddhhmmss,//年月日时分秒
        yyyyMMddhhmmssffff,//年月日时分秒毫秒
        yyyyMMdd,//年月日
        MMddhhmmss,//月日时分秒
        MMddhhmmssfff,
        hhmmss,//时分秒
        fff  //毫秒
    }
}
