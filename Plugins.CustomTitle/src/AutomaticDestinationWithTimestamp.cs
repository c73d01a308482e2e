/*
 * Pairs a jump-list AutomaticDestination with a DateTime in an immutable holder, where both values
 * are set once by the constructor and exposed through read-only properties.
 */
using JumpList.Automatic;
using System;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        private readonly AutomaticDestination automaticDestination;
        private readonly DateTime timestamp;
        public AutomaticDestination AutomaticDestination { get { return automaticDestination; } }
        public DateTime Timestamp { get { return timestamp; } }

        /// <summary>
        /// Stores both arguments unchanged.
        /// </summary>
        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
        {
            this.automaticDestination = automaticDestination;
            this.timestamp = timestamp;
        }
    }
}
