/*
 * Registers the calendar timeline with the host when the plugin is constructed. It adds a timeline
 * type, factories for timeline instances and their entities, and a source type with its day-view
 * loader, activity fetcher and add-timeline view model factory. Every registration is keyed by the
 * same Constants.TimelineTypeName, which is what ties them together.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin {
  private const string LabelKey = "ManicTime.Plugin.ExchangeCalendar.Name";

  public ExchangeCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry,
    PluginContext pluginContext, ExchangeCalendarDayViewLoader loader,
    Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
    ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher) {
    // The type allows several instances, so more than one calendar timeline can exist at once. Its
    // title is translated each time the lambda runs.
    var timelineType = new TimelineType(pluginContext.Spec, Constants.TimelineTypeName,
      () => translator.GetTranslation("ManicTime.Client.Activities.ETitle.ExchangeCalendar"))
      .WithAllowMultipleInstances(true);

    // Each call builds a fresh timeline whose default display name is taken from its type.
    timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(
      Constants.TimelineTypeName, () => new ExchangeCalendarTimeline(
        timelineType,
        "ExchangeCalendar Timeline \u00ae",
        "ExchangeCalendar Timeline \u00ae",
        getDefaultDisplayName: timeline => timeline.TimelineType.GetDefaultDisplayName()));

    timelineTypeRegistry.RegisterTimeline(timelineType);

    // Entities created for this timeline type are SingleGroupActivity instances.
    timelineTypeRegistry.RegisterTimelineEntityFactory(Constants.TimelineTypeName, () => new SingleGroupActivity());

    // Name and description are passed as lambdas, so they are translated when read rather than at
    // registration.
    sourceTypeRegistry
      .RegisterSourceType(new SourceType(Constants.TimelineTypeName, () => translator.GetTranslation("Source.Type.ExchangeCalendarName"), 1)
        .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
        .WithIcon32Path("TimelineTypes\\ExchangeCalendar\\Icons\\ExchangeCalendarOriginal32.png")
        .WithGetDescription(() => translator.GetTranslation("Plugin.ExchangeCalendar.Description"))
      );

    // The loader, the fetcher and the view model factory share the type name key with the timeline
    // registrations above.
    sourceTypeRegistry.RegisterDayViewLoader(Constants.TimelineTypeName, loader);
    sourceTypeRegistry.RegisterActivityFetcher(Constants.TimelineTypeName, exchangeCalendarActivityFetcher);
    sourceTypeRegistry.RegisterAddTimelineViewModelFactory(Constants.TimelineTypeName, createAddExchangeCalendarSourceTimelineViewModel);
  }
}
