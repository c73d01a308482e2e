/*
 * Defines a timeline whose settings live in the base class's Properties bag. Each property reads
 * through GetPropertyValueOrDefault and writes straight into Properties under its own name. It
 * carries a colour, an access token with a validity string, a serialized token cache with a format
 * tag, a calendar id and the selected calendars.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

#pragma warning disable 108 // Resolve Rider IDE complaint about the hiding `Type` property
namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimeline: Timeline
{
    /// <summary>
    /// Reuses the shared constant, so this type name matches everywhere else that uses
    /// Constants.TimelineTypeName.
    /// </summary>
    public const string TimelineTypeName = Constants.TimelineTypeName;

    /// <summary>
    /// In seconds: ten minutes.
    /// </summary>
    public const int DefaultUpdateInterval = 600;

    public int Color
    {
        get => GetPropertyValueOrDefault<int>(nameof(Color));
        set => Properties[nameof(Color)] = value;
    }

    public string AccessToken
    {
        get => GetPropertyValueOrDefault<string>(nameof(AccessToken));
        set => Properties[nameof(AccessToken)] = value;
    }
    
    /// <summary>
    /// Read together with SerializedTokenCacheFormat, which records which format these cache values
    /// were written in.
    /// </summary>
    public int[] SerializedTokenCache
    {
        get => GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache));
        set => Properties[nameof(SerializedTokenCache)] = value;
    }

    /// <summary>
    /// Stored as a string rather than a DateTime, so any reader has to parse it before comparing
    /// times.
    /// </summary>
    public string ValidUntilUtc
    {
        get => GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc));
        set => Properties[nameof(ValidUntilUtc)] = value;
    }

    public string SerializedTokenCacheFormat
    {
        get => GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat));
        set => Properties[nameof(SerializedTokenCacheFormat)] = value;
    }

    public string ExchangeCalendarId
    {
        get => GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId));
        set => Properties[nameof(ExchangeCalendarId)] = value;
    }

    public string[] SelectedCalendars
    {
        get => GetPropertyValueOrDefault<string[]>(nameof(SelectedCalendars));
        set => Properties[nameof(SelectedCalendars)] = value;
    }

    public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
#pragma warning restore 108
