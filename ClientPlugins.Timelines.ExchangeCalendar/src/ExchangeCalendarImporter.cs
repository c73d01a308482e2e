/*
 * Turns calendar items into timeline activities for a requested from..to range, taken from one of
 * two sources. GetEvents picks the source from the timeline's stored credentials: on-premises
 * Exchange username and password first, otherwise an Office 365 access token. Each path fetches a
 * window one day wider on each side. It then filters and clips the items to from..to, builds each
 * activity's name and descriptions, and attaches the activity to a group made through the supplied
 * factory.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ClientPlugins.Timelines.ExchangeCalendar.Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Legacy.General;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using ManicTime.Office365Calendar.ExchangeCalendar;

namespace ClientPlugins.Timelines.ExchangeCalendar {
  public static class ExchangeCalendarImporter {
    /// <summary>
    /// When both on-premises properties are present, the legacy service is used even if an access
    /// token is also set. The stored password is decrypted through the supplied callback at call
    /// time.
    /// </summary>
    public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalendarService, Func<string, string> decryptPassword, TimeSpan dayStartShift) {
      if (timeline.Properties.TryGetValue(Constants.ExchangeOnPremisesSettingsUsername, out var username) &&
        timeline.Properties.TryGetValue(Constants.ExchangeOnPremisesSettingsEncryptedPassword, out var encryptedPassword)
      ) {
        // The fetch window is widened by a day on each side, so a one-day range asks for three
        // days of items; the extra items are dropped again by the filters below.
        var calendarItems = ExchangeCalendarService.GetCalendarItems((string)username, decryptPassword((string)encryptedPassword), from.AddDays(-1), to.AddDays(1));

        return GetEventsFromLegacyExchange(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
      }

      if (timeline.AccessToken != null) {
        // The items query is started before the time zone setting is waited on, so the two calls
        // can overlap. Both are then blocked on with Result.
        var getCalendarsWithItems = office365CalendarService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync();
        var timezoneSetting = office365CalendarService.GetTimezoneSetting(timeline).Result;

        var calendarsArray = getCalendarsWithItems.Result;

        // An empty calendar selection becomes syncAllCalendars, which gives every calendar the
        // shared all-events name.
        return GetEvents(getNewActivity, getNewGroup, calendarsArray, from, to, dayStartShift, timezoneSetting, timeline.SelectedCalendars.IsNullOrEmpty());
      }

      throw new Exception("Timeline is missing credentials for both ExchangeOnPremises and Office365.");
    }

    /// <summary>
    /// The mailbox time zone id must be known to the system, or FindSystemTimeZoneById throws.
    /// </summary>
    private static Activity[] GetEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarWithItems[] calendarWithItemsArray, DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZone timezoneSetting, bool syncAllCalendars) {
      var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timezoneSetting.TimeZone);
      var activitiesToReturn = new List<Activity>();

      foreach (var calendarWithItems in calendarWithItemsArray) {
        // When syncing all calendars, each calendar still gets a new group object, but every one
        // carries the same name and SourceId. Otherwise the group is named and coloured after its
        // calendar.
        var group = syncAllCalendars ? getNewGroup().SetDefaultGroup() : getNewGroup().CreateGroup(calendarWithItems.Calendar.Name, calendarWithItems.Calendar.Color);
        var calendarItems = calendarWithItems.Items;

        for (var calendarItemsIndex = 0; calendarItemsIndex < calendarItems.Length; calendarItemsIndex++) {
          var calendarItem = calendarItems[calendarItemsIndex];

          // An all-day item is kept only when its start equals the shifted start of from, so it
          // shows on its own day and not on the neighbouring days brought in by the widened fetch.
          if (calendarItem.IsAllDay && from.GetShiftedTime(dayStartShift) != calendarItem.Start.DateTime) {
            continue;
          }

          // GetTimes uses the mailbox time zone and the shifted bounds; a null result for a timed
          // item means it is skipped. All-day items ignore this result.
          var times = CalendarItemService.GetTimes(calendarItem, timeZone, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));
          if (!calendarItem.IsAllDay && times == null) {
            continue;
          }

          var activity = getNewActivity();
          activity.SourceId = calendarItem.Id;
          // Subject, then location in brackets, then categories in parentheses, each part only
          // when present: Standup, Room 4, Red and Work give "Standup [Room 4] (Red, Work)".
          activity.DisplayName = $"{calendarItem.Subject}{(string.IsNullOrEmpty(calendarItem.Location?.DisplayName) ? "" : $" [{calendarItem.Location.DisplayName}]")}{(calendarItem.Categories is not null && calendarItem.Categories.Count > 0 ? $" ({string.Join(", ", calendarItem.Categories)})" : "")}";
          var description = calendarItem.Subject;
          activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
          activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);

          // An all-day item covers the whole from..to range but is marked inactive.
          if (calendarItem.IsAllDay) {
            activity.StartTime = from;
            activity.EndTime = to;
            activity.IsActive = false;
          } else {
            activity.StartTime = times.StartTime;
            activity.EndTime = times.EndTime;
          }

          activity.Group = group;

          activitiesToReturn.Add(activity);
        }
      }

      return activitiesToReturn.ToArray();
    }

    /// <summary>
    /// Returns the same instance so it can be chained after getNewGroup().
    /// </summary>
    private static Group SetDefaultGroup(this Group group) {
      group.DisplayName = Constants.AllEventsGroupDisplay;
      group.Color = ColorHelper.RgbValuesToColor(255, 255, 255);
      group.SourceId = Constants.AllEventsGroupDisplay;
      group.DisplayKey = group.DisplayName;

      return group;
    }

    /// <summary>
    /// SourceId is the calendar name, so calendars with equal names share a SourceId. A null or
    /// empty colour falls back to white.
    /// </summary>
    private static Group CreateGroup(this Group group, string displayName, string color) {
      group.DisplayName = displayName;
      group.DisplayKey = group.DisplayName;
      group.Color = !string.IsNullOrEmpty(color) ? color.ToRgb() : ColorHelper.RgbValuesToColor(255, 255, 255);
      group.SourceId = displayName;

      return group;
    }

    /// <summary>
    /// Legacy path: every item goes into one all-events group, and item times are compared after
    /// conversion to local time.
    /// </summary>
    private static Activity[] GetEventsFromLegacyExchange(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] calendarItemArray, DateTime from, DateTime to, TimeSpan dayStartShift) {
      var activitiesToReturn = new List<Activity>();

      var group = getNewGroup();
      group.DisplayName = Constants.AllEventsGroupDisplay;
      group.Color = ColorHelper.RgbValuesToColor(255, 255, 255);
      group.SourceId = Constants.AllEventsGroupDisplay;
      group.DisplayKey = group.DisplayName;

      foreach (var calendarItem in calendarItemArray) {
        if (calendarItem.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToLocalTime()) {
          continue;
        }

        // A timed item that lies outside from..to is left out, as GetTimes leaves it out.
        if (!calendarItem.IsAllDayEvent && (calendarItem.End.ToLocalTime() <= from || calendarItem.Start.ToLocalTime() >= to)) {
          continue;
        }

        var activity = getNewActivity();
        activity.SourceId = calendarItem.ItemId.Id;
        activity.DisplayName = $"{calendarItem.Subject}{(string.IsNullOrEmpty(calendarItem.Location) ? "" : $" [{calendarItem.Location}]")}{(calendarItem.Categories == null || calendarItem.Categories.Length == 0 ? "" : $" ({string.Join(", ", calendarItem.Categories)})")}";
        var description = calendarItem.Subject;
        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);

        if (calendarItem.IsAllDayEvent) {
          activity.StartTime = from;
          activity.EndTime = to;
          activity.IsActive = false;
        } else {
          // Timed items are clipped to from..to, so an item from 08:00 to 10:00 with from at 09:00
          // becomes 09:00 to 10:00.
          activity.StartTime = (from > calendarItem.Start.ToLocalTime() ? from : calendarItem.Start.ToLocalTime());
          activity.EndTime = (to < calendarItem.End.ToLocalTime() ? to : calendarItem.End.ToLocalTime());
        }

        activity.Group = group;

        activitiesToReturn.Add(activity);
      }

      return activitiesToReturn.ToArray();
    }
  }
}
