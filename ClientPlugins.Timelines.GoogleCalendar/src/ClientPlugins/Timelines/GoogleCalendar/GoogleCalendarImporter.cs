/*
 * Converts calendar event groups fetched from GoogleCalendarService into host Activity objects for
 * a requested time range. GetEvents waits for the service call, then makes one Group per calendar
 * through the createGroup callback and one Activity per kept event through createActivity, linking
 * each activity to its group. Timed events are clipped to the range, while all-day events are kept
 * only when they cover the whole range and are then stretched over it and marked inactive.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService _googleCalendarService;
        private readonly GlobalAppSettings _globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            _googleCalendarService = googleCalendarService;
            _globalAppSettings = globalAppSettings;
        }

        public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
        {
            // Result blocks the calling thread until the asynchronous fetch finishes.
            var calendarEventGroups = _googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result;

            return calendarEventGroups.SelectMany(calendarEventGroup =>
            {
                var group = createGroup();
                // The day start shift comes from a fresh settings snapshot for each calendar group
                // and decides which day from and to fall on in the all-day test below.
                var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

                // DisplayKey keeps the name createGroup set before DisplayName is replaced with
                // the calendar title.
                group.DisplayKey = group.DisplayName;
                group.DisplayName = calendarEventGroup.Title;
                group.SourceId = calendarEventGroup.Id;
                group.Color = calendarEventGroup.Color;

                return calendarEventGroup.CalendarEvents.Where(x =>
                {
                    // Timed events always pass. An all-day event passes only if it starts on or
                    // before the start date of from and ends on or after the start date of to.
                    // With from and to both on day D, an event spanning D passes, and one starting
                    // on D+1 is dropped.
                    if (!x.IsAllDay) return true;
                    if (DateTimeHelper.FromUnshiftedDateTime(x.StartTime.DateTime) > from.AsStartDate(dayStartShift)) return false;
                    return !(DateTimeHelper.FromUnshiftedDateTime(x.EndTime.DateTime) < to.AsStartDate(dayStartShift));
                }).Select(calendarEvent =>
                {
                    var activity = createActivity();

                    // Prefixing the event id with the group's GroupId ties the source id to the
                    // calendar group it was read under.
                    activity.SourceId = $"{group.GroupId}_{calendarEvent.Id}";
                    activity.DisplayName = $"{calendarEvent.Summary}{(string.IsNullOrEmpty(calendarEvent.Location) ? "" : $" - {calendarEvent.Location}")}";

                    var description = calendarEvent.Description;
                    activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                    activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                    activity.Group = group;

                    if (!calendarEvent.IsAllDay)
                    {
                        // The event is clipped to the requested range, so an event from 08:00 to
                        // 10:00 with from at 09:00 becomes 09:00 to 10:00.
                        activity.StartTime = from > calendarEvent.StartTime.DateTime ? from : calendarEvent.StartTime.DateTime;
                        activity.EndTime = to < calendarEvent.EndTime.DateTime ? to : calendarEvent.EndTime.DateTime;
                    }
                    else
                    {
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = false;
                    }

                    return activity;
                });
            }).ToArray();
        }
    }
}
