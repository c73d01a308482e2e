/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into timeline
 * activities and groups, and lists the calendar folders a user can pick from. GetEvents attaches
 * to a running Outlook or creates one, builds a group per Outlook category, then for each
 * requested calendar filters its items to the requested period, clamps each to that period and
 * assigns it a group either by its first category or by its title. GetAllCalendarFolders walks the
 * MAPI folder tree recursively and collects calendar folders with slash-separated paths. Every
 * Outlook call goes through Invoke, and intermediate COM objects such as namespaces, folders, item
 * collections and items are released explicitly after use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Holds no state; each public call obtains and releases its own Outlook application object, so
    /// separate calls share no COM objects.
    /// </summary>
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// The name of the timeline type and of its source type.
        /// </summary>
        public const string OutlookCalendarId = "OutlookCalendar";

        /// <summary>
        /// Returns one activity per calendar item that falls in the period from..to, processing the
        /// calendars in list order; getNewGroup and getNewActivity supply the objects that are then
        /// filled in. With useCategories true an item's group comes from its first Outlook
        /// category, falling back to its calendar's group; otherwise items with the same title,
        /// ignoring case, share one group. An empty calendar list gives an empty array, and a
        /// calendar folder that can't be opened throws.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories,
            Func<Group> getNewGroup, Func<Activity> getNewActivity, System.DateTime from, System.DateTime to,
            TimeSpan dayStartShift)
        {
            // Declared outside the try so the finally block can release it whichever path obtained
            // it, and can skip the release when no object was obtained.
            object application = null;
            try
            {
                try
                {
                    try
                    {
                        // Attaches to an already running Outlook first.
                        application = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException ex)
                    {
                        // Only this specific message is treated as retryable: it is logged and the
                        // lookup is tried once more, while any other FileNotFoundException
                        // propagates to the caller.
                        if (!ex.Message.Contains(@"Unable to find file [Outlook.Application]"))
                            throw;

                        ApplicationLog.WriteError(ex);
                        application = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    // A COMException from either lookup attempt, including the retry inside the
                    // inner catch, ends up here, and Outlook is then created from its ProgID.
                    ApplicationLog.WriteError(ex);
                    application = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // All category and folder access below goes through this MAPI namespace.
                var outlookNameSpace = Invoke(application, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");

                var activities = new System.Collections.Generic.List<Activity>();
                // These groups serve as the lookup table for GetGroup; they reach the caller only
                // as the Group of the activities that use them.
                var groups = new OutlookGroups();

                // Reading categories is optional: a COMException here is swallowed, leaving
                // whichever category groups were already added, so GetGroup falls back to each
                // calendar's group for the rest.
                try
                {
                    var outlookCategories = (IEnumerable) Invoke(outlookNameSpace, "Categories", BindingFlags.GetProperty);
                    foreach (var item in outlookCategories)
                    {
                        var group = getNewGroup();
                        // MapOutlookColorToColor throws ArgumentOutOfRangeException for an index
                        // outside its table, which is not a COMException and so escapes the empty
                        // catch below.
                        group.Color = OutlookGroups.MapOutlookColorToColor((int)Invoke(item, "Color", BindingFlags.GetProperty));
                        // Source id, display name and key are all the category's name.
                        group.DisplayName = Invoke(item, "Name", BindingFlags.GetProperty).ToString();
                        group.SourceId = group.DisplayName;
                        group.DisplayKey = group.DisplayName;
                        groups.Add(group);
                    }

                    Marshal.ReleaseComObject(outlookCategories);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                }

                // Outlook Restrict filter that keeps items starting at or before `to` and ending
                // at or after `from`; the dates are written with the current culture's day and
                // AM/PM names. Each item is checked against the period again inside the loop.
                var restriction = $@"[Start] <= '{to.ToString(@"ddd M/d/yyy h:mm tt")}' And [End] >= '{from.ToString(@"ddd M/d/yyy h:mm tt")}'";
                foreach (var calendar in outlookCalendars)
                {
                    // A calendar without an id reads the namespace's default folder; otherwise the
                    // folder is looked up by its stored entry id.
                    var outlookCalendarFolder = calendar.OutlookCalendarId == null
                        ? Invoke(outlookNameSpace, "GetDefaultFolder", BindingFlags.InvokeMethod, 9)
                        : Invoke(outlookNameSpace, "GetFolderFromID", BindingFlags.InvokeMethod,
                            calendar.OutlookCalendarId);

                    var outlookCalendarItems = Invoke(outlookCalendarFolder, "Items", BindingFlags.InvokeMethod);

                    // Each calendar gets its own group, which becomes the fallback for items whose
                    // categories match nothing; SetDefaultGroup puts it into the shared list in
                    // place of the previous calendar's group.
                    var calendarGroup = getNewGroup();
                    calendarGroup.Color = calendar.Color;
                    calendarGroup.DisplayName = calendar.Name;
                    calendarGroup.DisplayKey = calendarGroup.DisplayName;
                    calendarGroup.SourceId = calendar.OutlookCalendarId;
                    groups.SetDefaultGroup(calendarGroup);

                    // Sorting by [Start] ascending happens before IncludeRecurrences and Restrict,
                    // so the restricted collection is read in start order with recurring
                    // occurrences included.
                    Invoke(outlookCalendarItems, "Sort", BindingFlags.InvokeMethod, "[Start]", false);
                    Invoke(outlookCalendarItems, "IncludeRecurrences", BindingFlags.SetProperty, true);
                    var restrictedOutlookCalendarItems =
                        Invoke(outlookCalendarItems, "Restrict", BindingFlags.InvokeMethod, restriction);
                    var outlookCalendarItem = Invoke(restrictedOutlookCalendarItems, "GetFirst", BindingFlags.InvokeMethod);
                    // Title groups are keyed by lower-cased title and recreated for each calendar,
                    // so the same title in two calendars produces two separate groups.
                    var categoryGroups = new System.Collections.Generic.Dictionary<string, Group>();
                    // GetFirst and GetNext return null once the restricted collection is
                    // exhausted.
                    while (outlookCalendarItem != null)
                    {
                        var start = (System.DateTime) Invoke(outlookCalendarItem, "Start", BindingFlags.GetProperty);
                        var end = (System.DateTime) Invoke(outlookCalendarItem, "End", BindingFlags.GetProperty);
                        var allDayEvent = (bool) Invoke(outlookCalendarItem, "AllDayEvent", BindingFlags.GetProperty);

                        // Timed events must overlap the period and have positive length; all-day
                        // events pass only when their unshifted start is on or before the period's
                        // shifted start date and their unshifted end is after it.
                        if (!allDayEvent && !(start > to || end < from || end <= start) ||
                            allDayEvent &&
                            DateTimeHelper.FromUnshiftedDateTime(start) <= DayStartShiftAppSettingsExtensions.AsStartDate(from, dayStartShift) &&
                            DateTimeHelper.FromUnshiftedDateTime(end) > DayStartShiftAppSettingsExtensions.AsStartDate(from, dayStartShift))
                        {
                            var title = Invoke(outlookCalendarItem, "Subject", BindingFlags.GetProperty).ToString();

                            var outlookCategories =
                                Invoke(outlookCalendarItem, "Categories", BindingFlags.GetProperty).ToString();

                            var location = Invoke(outlookCalendarItem, "Location", BindingFlags.GetProperty).ToString();
                            var body = Invoke(outlookCalendarItem, "Body", BindingFlags.GetProperty).ToString();

                            var activity = getNewActivity();
                            // Title 'Review' with location 'Room 4' becomes 'Review [Room 4]'; an
                            // empty location leaves just the title.
                            activity.DisplayName = $"{title}{(string.IsNullOrEmpty(location) ? "" : $" [{location}]")}";
                            switch (useCategories)
                            {
                                case true:
                                    // Only the first comma-separated category is matched; an empty
                                    // category string gives the calendar's group.
                                    activity.Group = groups.GetGroup(outlookCategories);
                                    break;
                                default:
                                {
                                    // The first spelling seen names the group: 'Standup' followed
                                    // by 'STANDUP' both use key 'standup', and the group keeps
                                    // DisplayName 'Standup' and the color RandomColorGenerator
                                    // gave for 'Standup'.
                                    var categoryGroup = categoryGroups.ContainsKey(title.ToLower()) == false
                                        ? getNewGroup()
                                        : null;
                                    if (categoryGroup != null)
                                    {
                                        categoryGroup.DisplayName = title;
                                        categoryGroup.DisplayKey = categoryGroup.DisplayName;
                                        categoryGroup.Color = RandomColorGenerator.GetRandomColor(title);
                                        categoryGroup.SourceId = title;
                                        categoryGroups.Add(title.ToLower(), categoryGroup);
                                    }
                                    activity.Group = categoryGroups[title.ToLower()];
                                    break;
                                }
                            }

                            // Both location and body give 'Where: ' plus location, a new line and
                            // the body; location alone gives 'Where: ' plus location; body alone
                            // gives the body; neither gives an empty string.
                            var bodyDescription = string.IsNullOrEmpty(location) == false ||
                                                  string.IsNullOrEmpty(body) == false
                                ? (string.IsNullOrEmpty(location) == false
                                    ? (string.IsNullOrEmpty(body) == false
                                        ? $"Where: {location}{Environment.NewLine}{body}"
                                        : $"Where: {location}")
                                    : body)
                                : "";
                            activity.TooltipDescription = bodyDescription;
                            activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, bodyDescription);
                            // This assignment replaces the raw description set above, so the
                            // tooltip ends up as the helper's formatted text.
                            activity.TooltipDescription =
                                ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, bodyDescription);
                            // All-day events cover the whole requested period regardless of their
                            // own times and are marked not active.
                            if (allDayEvent)
                            {
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                // Timed events are clamped to the period: with from 09:00, to
                                // 17:00 and an event from 08:30 to 10:00, the activity runs 09:00
                                // to 10:00.
                                activity.StartTime = from > start
                                    ? from
                                    : start;
                                activity.EndTime = to < end
                                    ? to
                                    : end;
                            }

                            activities.Add(activity);
                        }

                        // Each item is released before the next is fetched, so the loop holds one
                        // item object at a time.
                        Marshal.ReleaseComObject(outlookCalendarItem);
                        outlookCalendarItem = Invoke(restrictedOutlookCalendarItems, "GetNext", BindingFlags.InvokeMethod);
                    }

                    // Released innermost first, once all of this calendar's items have been read.
                    Marshal.ReleaseComObject(restrictedOutlookCalendarItems);
                    Marshal.ReleaseComObject(outlookCalendarItems);
                    Marshal.ReleaseComObject(outlookCalendarFolder);
                }

                Marshal.ReleaseComObject(outlookNameSpace);

                return activities.ToArray();
            }
            finally
            {
                // Runs on success and on failure; application stays null when no Outlook object
                // was obtained.
                if (application != null)
                    Marshal.ReleaseComObject(application);
            }
        }

        /// <summary>
        /// Creates the Outlook object from its ProgID instead of attaching with GetActiveObject,
        /// and returns the calendar folders found by the recursive overload, with paths such as
        /// 'Store/Calendar/Team'. Throws InvalidOperationException when the ProgID isn't
        /// registered.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object application = null;

            try
            {
                var outlookType = Type.GetTypeFromProgID("Outlook.Application");
                if (outlookType == null)
                    throw new InvalidOperationException("Unable to load application Microsoft Office Outlook. Is it installed in this system?");
                application = Activator.CreateInstance(outlookType);
                var outlookNameSpace = Invoke(application, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");

                // The namespace's Folders collection holds the top-level stores; the walk starts
                // there at level 0.
                var parentFolder = Invoke(outlookNameSpace, "Folders", BindingFlags.GetProperty);
                var result = new List<OutlookCalendarFolder>();

                GetAllCalendarFolders(result, "", parentFolder, 0);

                Marshal.ReleaseComObject(outlookNameSpace);
                Marshal.ReleaseComObject(parentFolder);

                return result;
            }
            finally
            {
                if (application != null)
                    Marshal.ReleaseComObject(application);
            }
        }

        /// <summary>
        /// Iterates the children of parentFolder with GetFirst and GetNext. Levels 0 and 1 always
        /// descend, so stores, their folders and those folders' children are all visited; below
        /// that only calendar folders are descended into. A folder whose properties can't be read
        /// is logged and skipped together with its subfolders, and iteration continues with its
        /// next sibling.
        /// </summary>
        private static void GetAllCalendarFolders(List<OutlookCalendarFolder> result, string parentName, object parentFolder, int level)
        {
            var folder = Invoke(parentFolder, "GetFirst", BindingFlags.InvokeMethod);
            while (folder != null)
            {
                try
                {
                    var folderDefaultItemType = Invoke(folder, "DefaultItemType", BindingFlags.GetProperty);
                    var folderName = Invoke(folder, "Name", BindingFlags.GetProperty);
                    var folderId = Invoke(folder, "EntryId", BindingFlags.GetProperty);
                    var folderFolders = Invoke(folder, "Folders", BindingFlags.GetProperty);

                    // The parent's path is extended: parent 'Store/Calendar' and name 'Team' give
                    // 'Store/Calendar/Team'. At the top level a null name throws, and the catch
                    // below skips that folder.
                    var folderString = (string.IsNullOrEmpty(parentName) ? folderName.ToString() : parentName + "/" + (folderName == null ? "" : folderName.ToString()));
                    const int appointmentItemType = 1;
                    if ((int)folderDefaultItemType == appointmentItemType)
                    {
                        result.Add(new OutlookCalendarFolder
                            { Name = folderString, Id = folderId.ToString() });
                    }

                    // The depth test uses the current level; the child call receives level + 1.
                    if (level <= 1 ||
                        (int) folderDefaultItemType == appointmentItemType)
                        GetAllCalendarFolders(result, folderString, folderFolders, level + 1);

                    Marshal.ReleaseComObject(folderFolders);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    // Done in finally so a folder that failed is still released and the loop still
                    // moves on to its next sibling.
                    Marshal.ReleaseComObject(folder);
                    folder = Invoke(parentFolder, "GetNext", BindingFlags.InvokeMethod);
                }
            }
        }

        /// <summary>
        /// Late-bound call through the object's runtime type: InvokeMethod calls a method,
        /// GetProperty reads a property and SetProperty assigns one, with args as the parameters or
        /// the new value. A null target throws NullReferenceException.
        /// </summary>
        private static object Invoke(object target, string methodName, BindingFlags bindingFlags, params object[] args)
        {
            return target.GetType().InvokeMember(methodName,
                bindingFlags, null, target, args);
        }
    }
}
