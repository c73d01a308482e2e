// Stand-in for the host's client SDK: the add-timeline wizard's base and what the wizards call
// (commands, messages, translations, help topics, colours), the timelines message client and the
// stored-password protector. No window opens here: messages and errors go to the log.
using System.ComponentModel;
using System.Text;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Client.Views
{
    public enum MessageButtons { Ok, Cancel }

    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = new();
        public List<Timeline> UpdatedTimelines { get; } = new();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    public static class ViewHelper
    {
        public static void ShowMessage(object owner, string text, string caption, MessageButtons buttons) =>
            ApplicationLog.WriteInfo("{0}: {1}", caption, text);

        public static void ShowError(object owner, Exception error) => ApplicationLog.WriteError(error);
    }
}

namespace Finkit.ManicTime.Client.Common.AsyncMonitor
{
    /// <summary>A view model that shows when it is busy and whether its work can be cancelled.</summary>
    public abstract class AsyncMonitorViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }

        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Client.Common.ViewWindow.Helpers
{
    /// <summary>The window a view is shown in; no window opens here.</summary>
    public class WindowHost
    {
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    using Finkit.ManicTime.Client.Common.AsyncMonitor;
    using Finkit.ManicTime.Client.Common.ViewWindow.Helpers;
    using Finkit.ManicTime.Client.Views;

    /// <summary>One page of a wizard over a shared state.</summary>
    public abstract class WizardModel<TState> : AsyncMonitorViewModel
    {
        public event Action<MessageButtons> CloseRequested;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public WindowHost WindowHost { get; set; }
        public TState State { get; set; }

        public virtual bool IsLastPage => false;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand
    {
        public DelegateCommand(Action execute) => Execute = execute;

        public Action Execute { get; }

        public bool CanExecute { get; set; }
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>The host's translations; with no language files here, a key is its own text.</summary>
    public class Translation : ITranslator
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;

        public string GetTranslation(string key) => this[key];
    }

    public static class TKeys
    {
        public const string Error = nameof(Error);
        public const string ExchangeCalendar_Title = nameof(ExchangeCalendar_Title);
        public const string Calendars_Cannot_Be_Empty = nameof(Calendars_Cannot_Be_Empty);
    }
}

namespace Finkit.ManicTime.Common
{
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Drawing.Color FromArgb(int argb) => System.Drawing.Color.FromArgb(argb);
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    public class SaveTimelineResult
    {
        public SaveTimelineResult(object timestamp) => Timestamp = timestamp;

        public object Timestamp { get; }
    }

    /// <summary>Saves timelines for the host; each save gives the timeline a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        long lastTimestamp;

        public Dictionary<string, Timeline> SavedTimelines { get; } = new();

        public Task<SaveTimelineResult> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            lock (SavedTimelines)
                SavedTimelines[timeline.TimelineId ?? timeline.DisplayName] = timeline;
            return Task.FromResult(new SaveTimelineResult(Interlocked.Increment(ref lastTimestamp)));
        }
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>Protects stored passwords. Here the protection is plain and reversible: Base64 of UTF-8.</summary>
    public class IPE
    {
        public string Decrypt(string encrypted) => Encoding.UTF8.GetString(Convert.FromBase64String(encrypted));
    }
}
