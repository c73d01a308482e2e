/*
 * Backs a single-page wizard that creates or edits a timeline fed from Outlook calendars. On view
 * load it reads the calendar folders from the importer and pre-checks either the only folder or
 * the folders already on the edited timeline; it also copies that timeline's title, interval and
 * category flag. Moving next runs CheckStatus, which returns to the UI dispatcher, cleans up the
 * interval and calls FinishWizard. FinishWizard imports today's events for the checked calendars
 * and then adds or updates the timeline in the shared wizard state. On failure it leaves the page
 * open with Error set and the connection status visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Common.AsyncMonitor;
using Finkit.ManicTime.Client.Common.ViewWindow.Helpers;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory _timelineFactory;
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GlobalAppSettings _globalAppSettings;
    /// <summary>
    /// Holds the update interval in seconds as text, so it can be bound to an input box; it is
    /// parsed only in CheckStatus and FinishWizard.
    /// </summary>
    private string _updateInterval;
    private string _title;
    private List<OutlookCalendarModelItem> _outlookCalendars;
    private bool _connectionStatusVisible;
    private Exception _error;
    private bool _useCategories;

    public AddOutlookCalendarSourceTimelineViewModel(
        ITimelineFactory timelineFactory,
        ITimelineEntityFactory timelineEntityFactory,
        GlobalAppSettings globalAppSettings)
    {
        _timelineFactory = timelineFactory;
        _timelineEntityFactory = timelineEntityFactory;
        _globalAppSettings = globalAppSettings;
        Name = Translation.Current["OutlookCalendar_Wizard_TimelineName"];
        Title = Translation.Current["OutlookCalendar_Wizard_TimelineName"];
        // Ten seconds is also the fallback that CheckStatus and FinishWizard use when the text is
        // empty or not a number.
        UpdateInterval = "10";
        HelpTopic = WebTopics.HelpAddOutlookTimeline;
        UseCategories = true;
    }

    public string UpdateInterval
    {
        get => _updateInterval;
        set
        {
            if (_updateInterval == value) return;
            _updateInterval = value;
            OnPropertyChanged(nameof(UpdateInterval));
        }
    }

    public string Title
    {
        get => _title;
        set
        {
            if (_title == value) return;
            _title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public List<OutlookCalendarModelItem> OutlookCalendars
    {
        get => _outlookCalendars;
        set
        {
            if (_outlookCalendars == value)
                return;

            _outlookCalendars = value;
            OnPropertyChanged(nameof(OutlookCalendars));
        }
    }

    public bool ConnectionStatusVisible
    {
        get => _connectionStatusVisible;
        set
        {
            if (_connectionStatusVisible == value)
                return;

            _connectionStatusVisible = value;
            OnPropertyChanged(nameof(ConnectionStatusVisible));
        }
    }

    public Exception Error
    {
        get => _error;
        set
        {
            if (_error == value)
                return;

            _error = value;
            OnPropertyChanged(nameof(Error));
        }
    }

    /// <summary>
    /// Gives false when the list is still null, because a null count compared with 1 is false.
    /// </summary>
    public bool MultipleCalendars => OutlookCalendars?.Count > 1;

    public bool UseCategories
    {
        get => _useCategories;
        set
        {
            if (_useCategories == value)
                return;

            _useCategories = value;
            OnPropertyChanged(nameof(UseCategories));
        }
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        try
        {
            // If reading the folders throws, the error is shown and the wizard closes as
            // cancelled. The return stops the later steps from running on a list that was never
            // set.
            OutlookCalendars = OutlookCalendarImporter.GetAllCalendarFolders()
                .Select(f => new OutlookCalendarModelItem
                {
                    OutlookCalendarFolder = f
                })
                .ToList();

        }
        catch (Exception e)
        {
            ViewHelper.ShowError(WindowHost, e);

            OnCloseRequested(MessageButtons.Cancel);

            return;
        }

        // there is only one calendar
        if (OutlookCalendars.Count == 1)
            OutlookCalendars[0].IsChecked = true;

        // Editing assumes the timeline is an OutlookCalendarTimeline and matches saved calendars
        // to folders by folder Id.
        if (State.EditedTimeline != null)
        {
            OutlookCalendars
                .Where(a => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(oc => oc.OutlookCalendarId == a.OutlookCalendarFolder.Id))
                .Each(f => f.IsChecked = true);

            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                ? Translation.Current["OutlookCalendar_Wizard_TimelineName"]
                : State.EditedTimeline.DisplayName;

            // TotalSeconds is a double, so 600 seconds becomes "600". A fractional value such as
            // 90.5 fails int.TryParse in CheckStatus and is reset to "10".
            UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();

            UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
        }

        // IsLastPage is always true; raising the notification here makes the view refresh its
        // finish state after loading.
        OnPropertyChanged(nameof(IsLastPage));
    }

    public override Task<bool> CanMoveToNextPage()
    {
        // Task.Run returns a task, but CheckStatus marshals straight back to the UI thread, so the
        // worker only waits for it.
        return Task.Run(CheckStatus);
    }

    private OutlookCalendar ToOutlookCalendar(OutlookCalendarModelItem a)
    {
        return new OutlookCalendar
        {
            Name = a.OutlookCalendarFolder.Name,
            OutlookCalendarId = a.OutlookCalendarFolder.Id,
            Color = GetColor(a.OutlookCalendarFolder.Id)
        };
    }

    /// <summary>
    /// Keeps the color a calendar already has on the edited timeline, and gives a calendar with no
    /// saved color the default RGB 190, 220, 0. SingleOrDefault throws on duplicate Ids;
    /// FinishWizard catches that and puts it into Error.
    /// </summary>
    private int GetColor(string id)
    {
        if (State.EditedTimeline != null)
        {
            var calendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(a => a.OutlookCalendarId == id);
            if (calendar != null)
                return calendar.Color;
        }

        return ColorHelper.RgbValuesToColor(190, 220, 0);
    }

    private bool FinishWizard()
    {
        try
        {
            var selectedCalendars = OutlookCalendars
                .Where(a => a.IsChecked)
                .Select(ToOutlookCalendar)
                .ToList();

            // With nothing checked this returns false and leaves Error unchanged; CheckStatus
            // still shows the connection status.
            if (selectedCalendars.Count() == 0)
                return false;

            OutlookCalendarTimeline timeline;

            if (State.EditedTimeline == null)
            {
                // The importer id is passed to the factory for both arguments and is also stored
                // as the source type.
                timeline = (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarImporter.OutlookCalendarId, OutlookCalendarImporter.OutlookCalendarId);
                timeline.SourceTypeName = OutlookCalendarImporter.OutlookCalendarId;
            }
            else
            {
                timeline = (OutlookCalendarTimeline)State.EditedTimeline;
            }

            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["OutlookCalendar_Wizard_TimelineName"] : Title;
            // int.Parse depends on CheckStatus having already replaced bad text, so "30" gives a
            // 30-second interval.
            timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 10 : int.Parse(UpdateInterval));
            timeline.SourceAddress = "";

            // Events are imported for today only, since start and end are both today's date, and
            // the day-start shift setting is applied. The factory delegates create groups and
            // activities tied to this timeline. An exception here skips the state update below.
            OutlookCalendarImporter.GetEvents(
                selectedCalendars,
                UseCategories,
                () => _timelineEntityFactory.Create<Group>(timeline),
                () => _timelineEntityFactory.Create<Activity>(timeline),
                Clock.Now().Date, 
                Clock.Now().Date,
                _globalAppSettings.GetSnapshot().GetDayStartShift());

            timeline.OutlookCalendars = selectedCalendars;
            timeline.UseCategories = UseCategories;

            // The same check as above decides whether the wizard state gets a new timeline or an
            // updated one.
            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);
        }
        catch (Exception e)
        {
            // Puts the exception into Error so the view can show it, and keeps the wizard open.
            Error = e;

            return false;
        }

        return true;
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        // This is the only page, so there is no next page.
        return null;
    }

    public override bool IsLastPage => true;

    private bool CheckStatus()
    {
        // Invoke runs the block on the UI thread, where the bound properties raise their change
        // notifications. The calling thread waits until the block ends.
        return System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Empty or non-numeric text such as "abc" is reset to "10" before FinishWizard parses
            // it.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                UpdateInterval = "10";

            if (FinishWizard())
            {
                return true;
            }

            // Every false result, whether from no selection or a caught exception, shows the
            // connection status.
            ConnectionStatusVisible = true;

            return false;
        });
    }
}
