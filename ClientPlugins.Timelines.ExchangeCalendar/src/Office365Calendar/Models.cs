using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models;

public class Office365Calendar
{
    public string? Id { get; set; }

    public string Name { get; set; }

    /// <summary>"#RRGGBB"; empty when the calendar takes the default colour.</summary>
    [JsonPropertyName("hexColor")]
    public string? Color { get; set; }

    [JsonPropertyName("isDefaultCalendar")]
    public bool IsDefault { get; set; }
}

public record CalendarWithItems(Office365Calendar Calendar, CalendarItem[] Items);

public class CalendarItem
{
    public string Id { get; set; }

    public string Subject { get; set; }

    public CalendarItemLocation? Location { get; set; }

    public List<object>? Categories { get; set; }

    public bool IsAllDay { get; set; }

    public CalendarItemTime Start { get; set; }

    public CalendarItemTime End { get; set; }
}

public class CalendarItemLocation
{
    public string? DisplayName { get; set; }
}

/// <summary>A wall-clock time and the time zone it is in.</summary>
public class CalendarItemTime
{
    public DateTime DateTime { get; set; }

    public string? TimeZone { get; set; }
}

/// <summary>The mailbox's time zone.</summary>
public class Office365TimeZone
{
    [JsonPropertyName("value")]
    public string TimeZone { get; set; }
}
