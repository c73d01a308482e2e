/*
 * Backs the single page of a wizard that adds or edits a calendar timeline fed from Office 365.
 * Defaults are set in the constructor. When an existing timeline is being edited, OnViewLoaded
 * copies its values and stored credentials and runs TestConnection at once; otherwise the user
 * starts it through TestConnectionCommand. TestConnection refreshes the token, then loads the
 * calendar list and pre-checks the timeline's saved calendars. CanMoveToNextPage runs on the UI
 * dispatcher, normalises the interval and calls FinishWizard, which writes name, interval, colour,
 * tokens and checked calendar ids into the timeline and adds or updates it in State. The
 * cancellationTokenSource field is shared between a running TestConnection and OnCancel.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    /// <summary>
    /// This is the last and only page: GetNextPage returns null and IsLastPage is true, so
    /// finishing goes through CanMoveToNextPage.
    /// </summary>
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly Office365Authentication office365Authentication;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalendarService;

        /// <summary>
        /// Becomes true only in OnViewLoaded when editing, and is passed negated to
        /// RefreshTokenSilentlyAsync.
        /// </summary>
        private bool allowAutomaticLogin;
        private DelegateCommand testConnectionCommand;
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        private bool isAuthSuccess;
        private Exception error;
        private bool noCalendarsSelectedMessageVisible;
        private string connectionErrorHelpTopic;
        private bool calendarListVisible;
        private Office365CalendarViewModelItem[] calendarList;
        /// <summary>
        /// Non-null only while TestConnection is running, so OnCancel can stop the token refresh.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public DelegateCommand TestConnectionCommand
        {
            get => testConnectionCommand;
            set => testConnectionCommand = value;
        }

        /// <summary>
        /// Interval in seconds kept as text for the input field; it is parsed to an int only in
        /// FinishWizard.
        /// </summary>
        public string UpdateInterval
        {
            get => updateInterval;
            set
            {
                // Like every setter below, it raises PropertyChanged only on a real change.
                if (updateInterval == value)
                {
                    return;
                }

                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get => title;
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
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                {
                    return;
                }

                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public bool IsAuthSuccess
        {
            get => isAuthSuccess;
            set
            {
                if (isAuthSuccess == value)
                {
                    return;
                }

                isAuthSuccess = value;

                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                {
                    return;
                }

                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public bool NoCalendarsSelectedMessageVisible
        {
            get => noCalendarsSelectedMessageVisible;
            set
            {
                if (noCalendarsSelectedMessageVisible == value)
                {
                    return;
                }

                noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => connectionErrorHelpTopic;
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

        public bool CalendarListVisible
        {
            get => calendarListVisible;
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

        /// <summary>
        /// Null until TestExchangeConnection succeeds; FinishWizard reads the IsChecked flags from
        /// it.
        /// </summary>
        public Office365CalendarViewModelItem[] CalendarList
        {
            get => calendarList;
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

        public AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.credentials = credentials;
            office365Authentication = authentication;
            this.office365CalendarService = office365CalendarService;

            // Name and Title both start from the translated caption; Title may later be replaced
            // by the edited timeline's name.
            Name = Translation.Current[TKeys.ExchangeCalendar_Title];
            Title = Translation.Current[TKeys.ExchangeCalendar_Title];
            UpdateInterval = ExchangeCalendarTimeline.DefaultUpdateInterval.ToString();
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;

            // Enabled for new timelines; after the automatic test for an edited timeline it is
            // disabled and re-enabled only if that test fails.
            TestConnectionCommand = new DelegateCommand(TestConnection)
            {
                CanExecute = true
            };

            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // A new timeline has no EditedTimeline, so nothing is prefilled and no connection is
            // tried until the user asks.
            if (State.EditedTimeline != null)
            {
                Title = !string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? State.EditedTimeline.DisplayName
                    : Translation.Current[TKeys.ExchangeCalendar_Title];

                var data = (ExchangeCalendarTimeline)State.EditedTimeline;
                // Stored as whole seconds, e.g. five minutes becomes "300"; invariant culture
                // keeps the text in a form int.Parse can read back.
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);

                // A stored token is copied into the shared credentials before testing, so the
                // refresh can start from it.
                if (data.AccessToken != null)
                {
                    this.credentials.SetGlobalCredentialsFromTimelineOptions(data);
                }

                allowAutomaticLogin = true;
                TestConnection();
                TestConnectionCommand.CanExecute = false;
            }
        }

        /// <summary>
        /// This is async void, so every failure is caught here: Error, ConnectionStatusVisible and
        /// IsAuthSuccess report it instead of an exception.
        /// </summary>
        private async void TestConnection()
        {
            Error = null;
            ConnectionStatusVisible = false;
            NoCalendarsSelectedMessageVisible = false;
            try
            {
                IsRefreshing = true;
                ShowCancelButton = true;
                cancellationTokenSource = new CancellationTokenSource();
                // The first argument is true when automatic login is not allowed, which is the
                // case for new timelines. ConfigureAwait(false) means the code after this await
                // may run off the UI thread.
                await office365Authentication.RefreshTokenSilentlyAsync(allowAutomaticLogin == false, cancellationTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false);

                await TestExchangeConnection().ConfigureAwait(continueOnCapturedContext: false);

                // Set only after both authentication and calendar loading have succeeded.
                IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                Error = ex;
                ConnectionStatusVisible = true;
                IsAuthSuccess = false;
                ApplicationLog.WriteError(ex);
                CalendarListVisible = false;
                // The CanExecute change is sent to the UI thread, because this catch may run on a
                // pool thread after ConfigureAwait(false).
                System.Windows.Application.Current.Dispatcher.Invoke<bool>(UpdateTestConnectionCommandCanExecute);
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Cleared so that a later OnCancel does not touch a finished source.
                cancellationTokenSource = null;
            }
        }

        private async Task TestExchangeConnection()
        {
            // For an edited timeline, each item whose Id is in SelectedCalendars starts checked;
            // for a new timeline, timeline is null and nothing is checked.
            CalendarList = await office365CalendarService.GetCalendarViewModelItems();

            var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;

            if (timeline?.SelectedCalendars != null)
            {
                CalendarList.Each((item) =>
                {
                    if (timeline.SelectedCalendars.Contains(item.Id))
                    {
                        item.IsChecked = true;
                    }
                });
            }

            CalendarListVisible = true;
        }

        /// <summary>
        /// A new timeline gets RGB (128, 0, 255); an edited one keeps its own colour.
        /// </summary>
        private int GetTimelineColor()
        {
            return State.EditedTimeline == null
                ? ColorHelper.RgbValuesToColor(128, 0, 255)
                : ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
        }

        /// <summary>
        /// Returns false either with Error set (exception) or with the empty-selection message.
        /// Fields are written before the selection check, so an edited timeline keeps the changes
        /// even when false is returned.
        /// </summary>
        private bool FinishWizard()
        {
            try
            {
                // Both factory arguments are the type name; SourceTypeName is set only on the
                // newly created object.
                var timeline = (ExchangeCalendarTimeline)(State.EditedTimeline == null
                    ? timelineFactory.Create(ExchangeCalendarTimeline.TimelineTypeName, ExchangeCalendarTimeline.TimelineTypeName)
                    : State.EditedTimeline);

                if (State.EditedTimeline == null)
                {
                    timeline.SourceTypeName = ExchangeCalendarTimeline.TimelineTypeName;
                }

                timeline.DisplayName =
                    string.IsNullOrEmpty(Title)
                        ? Translation.Current[TKeys.ExchangeCalendar_Title]
                        : Title;

                // An empty value falls back to the default; "600" becomes ten minutes.
                // CanMoveToNextPageInner has already replaced non-numeric text, so Parse normally
                // succeeds here.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? ExchangeCalendarTimeline.DefaultUpdateInterval : int.Parse(UpdateInterval));

                // TryRemove ignores a missing key, so this works whether or not the key exists.
                timeline.Properties.TryRemove("DataJson", out _);

                // The credential expiry is stored as ISO 8601 text.
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);

                timeline.Color = GetTimelineColor();

                timeline.AccessToken = credentials.AccessToken;

                timeline.Properties.TryRemove("ExchangeCalendarData", out _);

                timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;

                if (credentials.SerializedTokenCache != null)
                {
                    // Each element of the cached token data is cast to int for storage on the
                    // timeline.
                    timeline.SerializedTokenCache = credentials.SerializedTokenCache.Select(a => (int)a).ToArray();
                }

                timeline.SourceAddress = "";

                // If no calendars were ever loaded, CalendarList is null; the resulting exception
                // is caught below and shown through Error.
                var checkedItems = CalendarList.Where(a => a.IsChecked).ToArray();
                if (!checkedItems.Any())
                {
                    ViewHelper.ShowMessage(
                        System.Windows.Application.Current.MainWindow,
                        Translation.Current[TKeys.Calendars_Cannot_Be_Empty],
                        Translation.Current[TKeys.Error],
                        MessageButtons.Ok);

                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }

                NoCalendarsSelectedMessageVisible = false;
                timeline.SelectedCalendars = checkedItems.Select(a => a.Id).ToArray();

                // Add versus update depends only on whether the wizard opened with an existing
                // timeline.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }
            }
            catch (Exception ex)
            {
                IsAuthSuccess = false;
                Error = ex;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Task.Run with Dispatcher.Invoke keeps the caller's Task signature, while the check runs
        /// on the UI thread, which it needs because it sets bound properties and may show a message
        /// box.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            return Task.Run(() => System.Windows.Application.Current.Dispatcher.Invoke(() => CanMoveToNextPageInner()));
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // A connection attempt in progress is cancelled first; the wizard is closed either way.
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
            }

            OnCloseRequested(MessageButtons.Cancel);
        }

        /// <summary>
        /// Returns the assigned true so it fits the Func&lt;bool&gt; that
        /// Dispatcher.Invoke&lt;bool&gt; expects.
        /// </summary>
        private bool UpdateTestConnectionCommandCanExecute()
        {
            return TestConnectionCommand.CanExecute = true;
        }

        private bool CanMoveToNextPageInner()
        {
            // Text such as "" or "abc" is replaced by the default before FinishWizard parses it.
            if (String.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
            {
                UpdateInterval = ExchangeCalendarTimeline.DefaultUpdateInterval.ToString();
            }

            if (FinishWizard())
            {
                return true;
            }

            // The connection status appears only when the failure was not an empty calendar
            // selection, e.g. an exception inside FinishWizard.
            ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
            return false;
        }
    }
}
