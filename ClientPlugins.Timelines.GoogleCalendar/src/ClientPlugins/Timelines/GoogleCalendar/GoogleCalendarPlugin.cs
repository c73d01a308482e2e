/*
 * Registers a Google calendar timeline type with the ManicTime host when the plugin is
 * constructed. The constructor builds a TimelineType, a timeline factory, an activity factory and
 * a source type. It then hands the injected day view loader, activity fetcher and wizard view
 * model factory to the source type registry under one key. The nested helpers supply the delegates
 * the registries call later: translated labels, new timelines and new SingleGroupActivity
 * instances.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// The source type and the timeline type share this string, and every registry call below
        /// uses it as the key.
        /// </summary>
        public const string SourceTypeName = "CyveTor/GoogleCalendar";
        public const string TimelineTypeName = "CyveTor/GoogleCalendar";
        private const string PluginNameKey = "CyveTor.Plugin.GoogleCalendar.Name";

        /// <summary>
        /// Registers the Google calendar timeline with the host: its type and factory, its
        /// activities, its source type, and its day view loader, activity fetcher and wizard.
        /// </summary>
        public GoogleCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext, GoogleCalendarDayViewLoader loader, GoogleCalendarActivityFetcher activityFetcher,
            Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel)
        {
            var translationHelper = new TranslationHelper { Translator = translator };
            // The label method is passed as a delegate rather than called, so translation happens
            // only when the host asks for the label.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, translationHelper.TranslateSettingLabel)
                .WithAllowMultipleInstances(true);

            var timelineFactory = new TimelineFactory { TimelineType = timelineType };
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, timelineFactory.CreateTimeline);
            timelineTypeRegistry.RegisterTimeline(timelineType);

            // The activity factory delegate is created once and stored in a static field, so later
            // plugin instances reuse the same delegate.
            var singleGroupFactory = DelegateCache.SingleGroupFactory;
            if (singleGroupFactory == null)
            {
                singleGroupFactory = DelegateCache.Instance.CreateSingleGroupActivity;
                DelegateCache.SingleGroupFactory = singleGroupFactory;
            }
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, singleGroupFactory);

            // The hint and description are also passed as delegates and are translated on demand.
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, translationHelper.TranslateSettingHint, 2)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline)
                .WithGetDescription(translationHelper.TranslateSettingDescription));

            // The loader and fetcher instances are the singletons registered by the service
            // configurator.
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, activityFetcher);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
        }

        /// <summary>
        /// Holds lazily filled static delegate fields and the shared instance whose methods back
        /// those delegates.
        /// </summary>
        private sealed class DelegateCache
        {
            public static Func<Timeline, string> DisplayNameSelector;
            public static Func<SingleGroupActivity> SingleGroupFactory;
            public static readonly DelegateCache Instance = new DelegateCache();

            internal string GetDefaultDisplayName(Timeline timeline)
            {
                return timeline.TimelineType.GetDefaultDisplayName();
            }

            internal SingleGroupActivity CreateSingleGroupActivity()
            {
                return new SingleGroupActivity();
            }
        }

        /// <summary>
        /// Each method looks up a string resource by numeric id and runs it through Translator at
        /// call time, so Translator must be set before any of these delegates is invoked.
        /// </summary>
        private sealed class TranslationHelper
        {
            public ITranslator Translator;

            internal string TranslateSettingLabel()
            {
                return Translator.GetTranslation(Strings.GetString(31300));
            }

            internal string TranslateSettingDescription()
            {
                return Translator.GetTranslation(Strings.GetString(31125));
            }

            internal string TranslateSettingHint()
            {
                return Translator.GetTranslation(Strings.GetString(30802));
            }
        }

        private sealed class TimelineFactory
        {
            public TimelineType TimelineType;

            internal GoogleCalendarTimeline CreateTimeline()
            {
                // This uses the same lazy caching as the activity factory: the display name
                // delegate is built on the first CreateTimeline call and reused afterwards.
                var displayNameSelector = DelegateCache.DisplayNameSelector;
                if (displayNameSelector == null)
                {
                    displayNameSelector = DelegateCache.Instance.GetDefaultDisplayName;
                    DelegateCache.DisplayNameSelector = displayNameSelector;
                }

                return new GoogleCalendarTimeline(
                    TimelineType,
                    Strings.GetString(31389),
                    Strings.GetString(31055),
                    displayNameSelector);
            }
        }
    }
}
