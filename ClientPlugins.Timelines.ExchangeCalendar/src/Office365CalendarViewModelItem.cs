using System.Drawing;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>One calendar in the wizard's list; checked ones are the timeline's calendars.</summary>
public class Office365CalendarViewModelItem
{
    public string Id { get; set; }

    public string Name { get; set; }

    public bool IsChecked { get; set; }

    public Color CalendarColor { get; set; }
}

public static class Office365DefaultCalendarColor
{
    public static int Get() => ColorHelper.RgbValuesToColor(0, 120, 215);
}
