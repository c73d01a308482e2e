using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Settings live in the Properties bag under the property names, so renaming a property changes
    /// the stored key.
    /// </summary>
    public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars
        {
            get => GetPropertyValueOrDefault<List<OutlookCalendar>>(nameof(OutlookCalendars));
            set => Properties[nameof(OutlookCalendars)] = value;
        }

        /// <summary>
        /// Groups events by their first category; otherwise by their subject.
        /// </summary>
        public bool UseCategories
        {
            get => GetPropertyValueOrDefault<bool>(nameof(UseCategories));
            set => Properties[nameof(UseCategories)] = value;
        }

        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
