using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Registers the Outlook calendar timeline with the host: its type and factory, its
    /// activities, its source type, and its day view loader, activity fetcher and wizard.
    /// </summary>
    [Plugin]
    public class OutlookCalendarPlugin
    {
        /// <summary>
        /// The same key is also used as a literal in the wizard for the default timeline name.
        /// </summary>
        private const string TitleKey = "OutlookCalendar_Wizard_TimelineName";

        public OutlookCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext, OutlookCalendarDayViewLoader loader, OutlookCalendarActivityFetcher activityFetcher,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel)
        {
            // Multiple instances are allowed, so several Outlook timelines can exist, each with
            // its own set of calendars.
            var timelineType = new TimelineType(pluginContext.Spec, OutlookCalendarImporter.OutlookCalendarId, () => translator.GetTranslation(TitleKey))
                .WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimelineFactory(OutlookCalendarImporter.OutlookCalendarId, () => new OutlookCalendarTimeline(
                timelineType,
                "OutlookCalendar Timeline",
                "OutlookCalendar Timeline",
                timeline => timeline.TimelineType.GetDefaultDisplayName()));

            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Entities created for this timeline type through the entity factory come from this
            // registration.
            timelineTypeRegistry.RegisterTimelineEntityFactory(OutlookCalendarImporter.OutlookCalendarId, () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterSourceType(new SourceType(OutlookCalendarImporter.OutlookCalendarId, () => translator.GetTranslation(TitleKey), 3)
                .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));

            // Every registration is keyed by OutlookCalendarId, which must match the
            // SourceTypeName the wizard sets on new timelines.
            sourceTypeRegistry.RegisterDayViewLoader(OutlookCalendarImporter.OutlookCalendarId, loader);
            sourceTypeRegistry.RegisterActivityFetcher(OutlookCalendarImporter.OutlookCalendarId, activityFetcher);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(OutlookCalendarImporter.OutlookCalendarId, createAddOutlookCalendarSourceTimelineViewModel);
        }
    }
}
