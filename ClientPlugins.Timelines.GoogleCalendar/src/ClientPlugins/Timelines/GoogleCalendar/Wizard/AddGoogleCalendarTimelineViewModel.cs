/*
 * Provides a wizard page that connects a Google Calendar timeline and lets the user choose which
 * calendars it shows. For a new timeline, the authorize command signs in through the calendar
 * service under a key generated once per page, then loads the calendar list with that same key.
 * For an existing timeline, the list is loaded with the timeline's stored key when the view opens,
 * and sign-in stays disabled. When the user moves on, the checked calendars are written onto a new
 * or existing timeline on the UI thread, and the wizard state adds or updates it. The page is the
 * wizard's last one.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;
        private DelegateCommand authorizeCommand;
        private string title;
        private bool connectionStatusVisible;
        private Exception error;
        private GoogleCalendarListItem[] calendarList;
        private bool calendarListVisible;
        private string connectionErrorHelpTopic;
        private UserCredential credential;
        /// <summary>
        /// Generated once per page instance and used three times: to request credentials, to load a
        /// new timeline's calendar list, and as the TimelineKey of the timeline that is created.
        /// This ties the stored sign-in to that timeline.
        /// </summary>
        private readonly string timelineKey = Guid.NewGuid().ToString();
        /// <summary>
        /// Non-null only while a sign-in is running, from its creation in AuthorizeCommandHandler
        /// until that method's finally block. OnCancel relies on this to know whether there is
        /// anything to cancel.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public DelegateCommand AuthorizeCommand
        {
            get { return authorizeCommand; }
            private set { authorizeCommand = value; }
        }

        public string Title
        {
            get { return title; }
            set
            {
                if (title == value)
                {
                    return;
                }

                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get { return connectionStatusVisible; }
            set
            {
                if (connectionStatusVisible == value)
                {
                    return;
                }

                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
                // ConnectionSuccessful has no setter of its own and also depends on credential,
                // which raises no notification. It is re-announced here so bindings re-read it
                // whenever the status area is shown or hidden.
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public Exception Error
        {
            get { return error; }
            set
            {
                // Compared by reference, so assigning the same exception object again does not
                // show it a second time.
                if (ReferenceEquals(error, value))
                {
                    return;
                }

                error = value;

                ViewHelper.ShowError(WindowHost, error);
                OnPropertyChanged(nameof(Error));
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get { return calendarList; }
            set
            {
                if (calendarList == value)
                {
                    return;
                }

                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public bool CalendarListVisible
        {
            get { return calendarListVisible; }
            set
            {
                if (calendarListVisible == value)
                {
                    return;
                }

                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get { return connectionErrorHelpTopic; }
            set
            {
                if (connectionErrorHelpTopic == value)
                {
                    return;
                }

                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        /// <summary>
        /// True when an existing timeline is being edited or a sign-in returned credentials, and no
        /// error is set. For example, a new timeline whose sign-in was cancelled has a null
        /// credential, so this is false.
        /// </summary>
        public bool ConnectionSuccessful => (State.EditedTimeline != null || credential != null) && Error == null;

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;

            Name = Translation.Current[nameof(GoogleCalendarTimeline)];
            Title = Translation.Current[nameof(GoogleCalendarTimeline)];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
            AuthorizeCommand = new DelegateCommand(AuthorizeCommandHandler);
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        /// <summary>
        /// Declared async void, so any exception from loading the list is caught here and reported
        /// through Error rather than escaping.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            var isNewTimeline = State.EditedTimeline == null;

            if (!isNewTimeline)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["MainWindow_AddTimelines_GoogleCalendar_Title"]
                    : State.EditedTimeline.DisplayName;

                try
                {
                    await GetCalendarList();
                }
                catch (Exception exception)
                {
                    Error = exception;
                }
            }

            // Sign-in is offered only for new timelines. An edited timeline already has a key that
            // the list was loaded with.
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        /// <summary>
        /// Runs sign-in and then list loading in sequence. A cancelled sign-in is ignored silently.
        /// A failed sign-in clears the credential and reports the error.
        /// </summary>
        private async void AuthorizeCommandHandler()
        {
            Error = null;
            IsRefreshing = true;

            try
            {
                ShowCancelButton = true;

                cancellationTokenSource = new CancellationTokenSource();

                await GetCredentials(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                credential = null;
                Error = exception;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Cleared so that a later OnCancel does not cancel a source whose sign-in has
                // already finished.
                cancellationTokenSource = null;
            }

            // Attempted even after a failed or cancelled sign-in. An error here replaces any error
            // set above.
            try
            {
                await GetCalendarList();
            }
            catch (Exception exception)
            {
                Error = exception;
            }

            OnPropertyChanged(nameof(ConnectionSuccessful));

            ConnectionStatusVisible = true;
        }

        /// <summary>
        /// Loads calendars for the new timeline's key or the edited timeline's key. For an edited
        /// timeline, it also re-checks the saved calendars. For example, if CalendarsToShow is
        /// {"a"} and the list is a and b, only a starts checked.
        /// </summary>
        private async Task GetCalendarList()
        {
            var timeline = (GoogleCalendarTimeline)State.EditedTimeline;

            if (timeline == null)
            {
                CalendarList = await googleCalendarService.GetCalendarList(timelineKey);
            }
            else
            {
                CalendarList = await googleCalendarService.GetCalendarList(timeline.TimelineKey);

                if (timeline.CalendarsToShow != null)
                {
                    CalendarList.Each(calendar =>
                    {
                        if (timeline.CalendarsToShow.Contains(calendar.Id))
                        {
                            calendar.IsChecked = true;
                        }
                    });
                }
            }

            CalendarListVisible = true;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // Moves to a pool thread and then marshals GetConnectionStatus back onto the UI
            // dispatcher. This is needed because that method sets bound properties and changes
            // wizard state.
            return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(() => GetConnectionStatus()));
        }

        private async Task<bool> GetCredentials(CancellationToken cancellationToken)
        {
            credential = await googleCalendarService.GetCredentialsAsync(timelineKey, cancellationToken);

            return credential != null;
        }

        /// <summary>
        /// Returns whether the page may finish. As a side effect, it builds or updates the timeline
        /// and registers it with the wizard state.
        /// </summary>
        private bool GetConnectionStatus()
        {
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline timeline;

            if (State.EditedTimeline == null)
            {
                if (credential == null)
                {
                    // A new timeline without credentials stops here without setting an error.
                    return false;
                }

                // The timeline's own identifier is a fresh GUID, separate from timelineKey.
                timeline = (GoogleCalendarTimeline)timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, Guid.NewGuid().ToString());

                timeline.TimelineKey = timelineKey;
                timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                timeline.SourceAddress = "";
            }
            else
            {
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }

            // An empty title falls back to the default translated title.
            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["MainWindow_AddTimelines_GoogleCalendar_Title"] : Title;
            timeline.UpdateInterval = TimeSpan.FromMinutes(1);

            // CalendarList is null if the list was never loaded; no calendar is checked then.
            var calendarsToShow = (CalendarList ?? Array.Empty<GoogleCalendarListItem>()).Where(n => n.IsChecked).ToArray();

            // Requires at least one checked calendar. Otherwise it sets an error, shows the status
            // area again (it was hidden at the start), and blocks completion.
            if (!calendarsToShow.Any())
            {
                Error = new ArgumentException("Please check at least one calendar");
                ConnectionStatusVisible = true;

                return false;
            }

            timeline.CalendarsToShow = calendarsToShow.Select(calendar => calendar.Id).ToArray();

            if (State.EditedTimeline == null)
            {
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }

            return true;
        }

        /// <summary>
        /// No following page exists, which matches IsLastPage.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // A sign-in in progress is cancelled first (the cancellation token source exists only
            // between the start of sign-in and its finally block); the wizard is closed either way.
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                // Disposed here. The sign-in's finally block later sets the field to null.
                cancellationTokenSource.Dispose();
            }

            OnCloseRequested(MessageButtons.Cancel);
        }
    }
}
