// Stand-in for the host's date, day-start, colour and text helpers the timeline plug-ins call.
// Colours are ints: 0xAARRGGBB. Day numbers count days from 0001-01-01.
using System.Globalization;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Time;

namespace Finkit.ManicTime.Shared.Time
{
    public static class DayNumber
    {
        public static DateTime ToDate(int day) => DateOnly.FromDayNumber(day).ToDateTime(TimeOnly.MinValue);

        public static int FromDate(DateTime date) => DateOnly.FromDateTime(date).DayNumber;
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>
    /// The user's day may start later than midnight (setting "DayStartShift", such as 04:00). A
    /// shifted time is the time on the clock of such a day, which starts at 00:00.
    /// </summary>
    public static class DayStartShiftAppSettingsExtensions
    {
        public static TimeSpan GetDayStartShift(this IGlobalAppSettingsSnapshot settings) =>
            TimeSpan.TryParse(settings.Get<string>("DayStartShift"), CultureInfo.InvariantCulture, out var shift) ? shift : TimeSpan.Zero;

        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;

        /// <summary>The date of the day, as the user's day starts, that holds the time.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;
    }

    public static class DateTimeHelper
    {
        /// <summary>The date of a time that no day start shift applies to, such as an all-day event's.</summary>
        public static DateTime FromUnshiftedDateTime(DateTime time) => time.Date;
    }

    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift) => DayNumber.ToDate(day) + dayStartShift;

        public static DateTime AsEndDateTime(this int day, TimeSpan dayStartShift) => DayNumber.ToDate(day + 1) + dayStartShift;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => unchecked((int)0xFF000000) | red << 16 | green << 8 | blue;

        /// <summary>"#RRGGBB" or "#AARRGGBB".</summary>
        public static int ToArgb(string color)
        {
            var hex = color.TrimStart('#');
            return int.Parse(hex.Length == 6 ? "FF" + hex : hex, NumberStyles.HexNumber);
        }
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked at random, the same one for the same text every time.</summary>
        public static int GetRandomColor(string text)
        {
            var random = new Random(text.Aggregate(17, (hash, c) => unchecked(hash * 31 + c)));
            return ColorHelper.RgbValuesToColor(random.Next(256), random.Next(256), random.Next(256));
        }
    }

    public static class EnumerableHelper
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(this DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }

    public static class DateTimeRangeExtensions
    {
        /// <summary>Local times are the host's system times.</summary>
        public static DateTime ToSystemDateTime(this DateTime time) => DateTime.SpecifyKind(time, DateTimeKind.Local);

        /// <summary>How far daylight saving time moves the clock at that time.</summary>
        public static TimeSpan CalculateDSTOffset(this DateTime time) => TimeZoneInfo.Local.GetUtcOffset(time) - TimeZoneInfo.Local.BaseUtcOffset;

        /// <summary>The start of the day the given number of days before the time's day.</summary>
        public static DateTime FloorToWholeDays(this DateTime time, int days, TimeSpan dstOffset) => (time + dstOffset).Date.AddDays(-days) - dstOffset;

        /// <summary>The start of the day the given number of days after the time's day.</summary>
        public static DateTime CeilingToWholeDays(this DateTime time, int days, TimeSpan dstOffset) => (time + dstOffset).Date.AddDays(days) - dstOffset;
    }
}

namespace Finkit.ManicTime.Shared.Legacy.General
{
    public static class ColorStringExtensions
    {
        public static int ToRgb(this string color) => Helpers.ColorHelper.ToArgb(color);
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginTooltipDescription(this string displayName, string description) => Describe(displayName, description);

        public static string GetPluginDetailsDescription(this string displayName, string description) => Describe(displayName, description);

        static string Describe(string displayName, string description) =>
            string.IsNullOrEmpty(description) || description == displayName ? displayName : displayName + Environment.NewLine + description;
    }
}
